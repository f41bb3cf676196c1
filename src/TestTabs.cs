/*
 * Test helper that renames a tab and turns off automatic naming.
 */
namespace BrariVo;

internal static class TestTabs
{
    internal static WorkspaceTab Own(WorkspaceTab tab, string name = "My files") { tab.Name = name; tab.AutoName = false; return tab; }
}
