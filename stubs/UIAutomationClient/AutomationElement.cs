// Stand-in for UI Automation's client assembly, which ships with WPF on Windows and is not part
// of Mono. It holds only the type that the bridge needs to load its pure helpers outside Windows
// (the self-test); UI Automation itself is not rebuilt, so this type has no members.
namespace System.Windows.Automation
{
    public class AutomationElement { }
}
