/*
 * Computes horizontal slots for the top bar's controls from their measured widths, the bar width
 * and the UI scale. Calculate first reserves room on the left for the focused tab, its overflow
 * control and the operations area. It then takes the menu, live and find controls from the right
 * edge and places the mark at the left only if both it and a minimal find fit. What remains is
 * split between tabs, overflow, operations and an optional about slot, and any control that
 * doesn't fit comes back as a default, zero-width slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrariVo {
readonly record struct BarSlot(float X, float Width) {
    public float End => X + Width;
}

sealed record TopBarLayout(
    BarSlot Mark,
    BarSlot Find,
    BarSlot Live,
    BarSlot Menu,
    BarSlot[] Tabs,
    BarSlot Overflow,
    BarSlot Operations,
    BarSlot About) {
    /// <summary>
    /// tabWidths must be non-empty and focus a valid index into it, because tabWidths[focus] is
    /// read before any check.
    /// </summary>
    internal static TopBarLayout Calculate(
        float width, float scale, float markWidth, float findWidth, float liveWidth,
        float menuWidth, float operationsWidth, float overflowWidth,
        IReadOnlyList<float> tabWidths, int focus) {
        int tabCount = tabWidths.Count;
        float gap = Math.Min(2f * scale, width / 12f), controlGap = 8f * scale;
        float allTabs = tabWidths.Sum() + gap * (tabCount - 1);
        float focusedTab = Math.Min(tabWidths[focus], 28f * scale);
        float fullFocusWidth = tabCount > 1 ? Math.Min(allTabs, focusedTab + gap + overflowWidth) : focusedTab;
        float minimumLeft = gap + fullFocusWidth + gap + operationsWidth;
        float right = width - Math.Min(controlGap, width / 12f);
        // Carves slots from the right edge inward; a slot is refused if what would remain, less a
        // control gap, drops below minimumLeft, so right-side controls never squeeze out the tab
        // area.
        BarSlot TakeRight(float desired) {
            if (desired <= 0 || right - desired - controlGap < minimumLeft) return default;
            BarSlot slot = new(right - desired, desired);
            right = slot.X - controlGap;
            return slot;
        }
        BarSlot help = TakeRight(menuWidth), live = TakeRight(liveWidth);
        float minimumFind = Math.Min(findWidth, 52f * scale);
        float availableForFind = right - minimumLeft - controlGap;
        float markSpace = markWidth + 24f * scale - gap;
        // Example at scale 1: bar 1000, mark 60, find 200, live 50, menu 30, operations 300,
        // overflow 24 and three 80-wide tabs. minimumLeft is 358, menu and live bring right to
        // 896, availableForFind is 530 and markSpace is 82, so the mark fits and find gets its
        // full 200.
        BarSlot mark = availableForFind >= minimumFind + markSpace
            ? new BarSlot(10f * scale, markWidth) : default;
        if (mark.Width > 0f) availableForFind -= markSpace;
        BarSlot find = availableForFind >= minimumFind ? TakeRight(Math.Min(findWidth, availableForFind)) : default;
        float x = gap + (mark.Width > 0f ? markSpace : 0f);
        float viewSpace = right - x;
        // about becomes the operations slot's width and operations the span left for tabs; in the
        // example, viewSpace 604 gives about 300 and leaves 302 for tabs.
        float about = Math.Min(operationsWidth, Math.Max(viewSpace * 0.38f, viewSpace - fullFocusWidth - gap));
        float operations = viewSpace - about - gap;
        float preferredAbout = MathF.Round(Math.Min(230f * scale, viewSpace * 0.32f));
        float aboutGap = 10f * scale;
        // In the example, 302 − 193 − 10 = 99 is under 106, so the about slot is dropped.
        if (preferredAbout >= 120f * scale && operations - preferredAbout - aboutGap >= Math.Min(allTabs, tabWidths[focus] + gap + overflowWidth)) {
            operations -= preferredAbout + aboutGap;
        } else preferredAbout = 0f;
        float overflow = 0f;
        if (tabCount > 1 && allTabs > operations) {
            float available = operations - gap;
            overflow = Math.Min(overflowWidth, Math.Max(available - focusedTab, available * 0.75f));
            operations = available - overflow;
        }
        int first = 0, last = tabCount - 1;
        float width_needed = Math.Min(tabWidths[focus], operations);
        // With overflow, the visible run grows out from the focused tab, leftward first while tabs
        // fit, then rightward; tabs outside the run keep zero-width slots.
        if (overflow > 0) {
            first = last = focus;
            float needed = width_needed;
            while (first > 0 && needed + gap + tabWidths[first - 1] <= operations)
                needed += gap + tabWidths[--first];
            while (last + 1 < tabCount && needed + gap + tabWidths[last + 1] <= operations)
                needed += gap + tabWidths[++last];
        }
        var tabs = new BarSlot[tabCount];
        for (int tab = first; tab <= last; tab++) {
            float tabWidth = tab == focus ? width_needed : tabWidths[tab];
            tabs[tab] = new BarSlot(x, tabWidth);
            x += tabWidth + gap;
        }
        BarSlot overflowSlot = overflow > 0 ? new BarSlot(x, overflow) : default;
        if (overflowSlot.Width > 0f) x = overflowSlot.End + gap;
        BarSlot operationsSlot = new(x, about);
        BarSlot aboutSlot = preferredAbout > 0f ? new BarSlot(operationsSlot.End + aboutGap, preferredAbout) : default;
        return new(mark, find, live, help, tabs, overflowSlot, operationsSlot, aboutSlot);
    }
}
}
