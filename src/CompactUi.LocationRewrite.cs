/*
 * CursorMatch compares a name hit's path with the files view cursor, ignoring case.
 * LocationRewrite moves paths from old prefixes to new ones and applies this to single locations
 * and to whole navigation stacks, keeping their order.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    sealed class CursorMatch
    {
        public FilesView files;

        internal bool IsCursor(NameHit h)
        {
            return h.Path.Equals(files.Cursor, StringComparison.OrdinalIgnoreCase);
        }
    }

    sealed class LocationRewrite
    {
        public (string, string)[] paths;
        public CompactUi ui;
        public Func<string, string> rewritePath;

        /// <summary>
        /// Example: with keys C:\a → D:\x and C:\a\b → E:\y, the path C:\a\b\c becomes E:\y\c
        /// because the longer key is tried first.
        /// </summary>
        internal string RewritePath(string path)
        {
            // Most specific key first.
            foreach (var (from, to) in paths.OrderByDescending(static p => p.Item1.Length))
                if (Paths.Under(path, from)) return to + path[from.Length..];
            // A path under no key is returned unchanged.
            return path;
        }

        internal void RewriteStack(Stack<FilesLocation> stack)
        {
            // Enumerating a Stack goes from the top down, so Reverse gives bottom-first order;
            // pushing in that order rebuilds the stack with the same top.
            var local = stack.Reverse().Select(RewriteLocation).ToArray();
            stack.Clear();
            foreach (var l in local) stack.Push(l);
        }

        internal FilesLocation RewriteLocation(FilesLocation l)
        {
            return l.Rewrite(paths, ui.Settings.Favourites);
        }
    }
}
