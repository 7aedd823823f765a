/// <summary>
/// What to do with a known emulator dialog: the button to press, the box to tick first, and the
/// error code or notice that the dialog reports.
/// </summary>
internal class ModalAction
{
    internal string Code, Message, Button, Notice, Accept;
}
