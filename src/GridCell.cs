/// <summary>
/// One data cell of the player list, with its grid coordinates or -1 where none were reported.
/// </summary>
internal class GridCell
{
    internal string Name;
    internal int Row, Column;
}
