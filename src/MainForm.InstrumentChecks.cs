/*
 * Small helper classes that keep the state an automated instrument exercise needs between awaited
 * steps, and expose it as predicates or simulated UI actions. PopupReach scrolls a settings popup
 * with synthetic wheel events until a control lies inside it, then records a check. The other
 * classes compare scene items, groups, line bindings, session snapshots and filter clauses against
 * keys or baseline values captured earlier. Most of them reach the exercise and its form through a
 * GroupCheck or FlowTalk reference, so those fields must be set before any predicate runs.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm
{
    private sealed class PopupReach
    {
        public System.Numerics.Vector2 minimum;
        public System.Numerics.Vector2 maximum;
        public string label;

        public InstrumentExercise steps;

        /// <summary>
        /// Makes up to 16 attempts, rereading the popup bounds and the control point on each pass
        /// because scrolling moves both. A control counts as reachable only if it lies strictly
        /// inside the popup with an 8-pixel vertical margin. A miss does not throw here: it saves a
        /// screenshot and passes false to Check, with the control point, popup bounds and client
        /// size in the message.
        /// </summary>
        internal async System.Threading.Tasks.Task EnsureReachable(string id)
        {
            var a = false;
            for (var b = 0; b < 16; b++)
            {
                minimum = steps.form.ui.ControlPoint("settings.popup-min");
                maximum = steps.form.ui.ControlPoint("settings.popup-max");
                var c = steps.form.ui.ControlPoint(id);
                a = c.X > minimum.X && c.X < maximum.X && c.Y > minimum.Y + 8 && c.Y < maximum.Y - 8;
                if (a)
                {
                    break;
                }

                var d = (minimum + maximum) * .5f;
                // Moves the pointer to the popup centre before wheeling, and waits two frames
                // after each event so the UI can update.
                steps.form.OnMouseMove(steps.form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), ((int)(d.X)), ((int)(d.Y)), (0)));
                await steps.form.Frames(2);
                // Sends one wheel notch of 120: negative when the control is at or below the lower
                // margin, positive otherwise.
                steps.form.OnWheel(steps.form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), ((int)(d.X)), ((int)(d.Y)), c.Y >= maximum.Y - 8 ? -120 : 120));
                await steps.form.Frames(2);
            }
            if (!a)
            {
                await steps.form.CaptureShot("unreachable-" + id + ".png");
            }
            steps.Check(a, label + " settings control is reachable: " + id + $" (control {steps.form.ui.ControlPoint(id)}, popup {minimum}–{maximum}, host {steps.form.ClientSize.Width}×{steps.form.ClientSize.Height})");
        }

        internal async System.Threading.Tasks.Task ClickReachable(string id)
        {
            // The click is issued after the reachability attempt and its check.
            await EnsureReachable(id);
            await steps.ClickAsync(id);
        }
    }

    private sealed class IndicatorCheck
    {
        public SceneItem candidate;

        internal bool HasIndicator(SceneItem i)
        {
            // Matches only the candidate's key, and only when that item has an indicator centre.
            return i.Key == candidate.Key && i.IndicatorCenter != null;
        }
    }

    private sealed class GroupCheck
    {
        public SceneItem group;

        public long frame;

        public InstrumentExercise steps;

        internal bool IsExpanded()
        {
            var a = steps.form.scene;
            if (((object)a) == null) return false;
            // Returns false when there is no scene or no group list; otherwise returns true only
            // if the group with this key is expanded.
            return a.Groups != null && System.Linq.Enumerable.Any(a.Groups, MatchesExpanded);
        }

        internal bool MatchesExpanded(SceneGroup g)
        {
            return g.Key == group.Key && g.Expanded;
        }

        internal bool IsFirstMemberItem(SceneItem i)
        {
            // Indexes MemberKeys[0], so the group must have at least one member.
            return i.Key == group.MemberKeys[0];
        }

        internal bool IsFirstMemberProcess(ProcessEntity p)
        {
            return p.Key == group.MemberKeys[0];
        }

        internal bool HasNewFrame()
        {
            // frame is a frame count captured earlier; this returns true once the renderer has
            // drawn beyond it.
            return steps.form.renderer.Stats.Frames > frame;
        }
    }

    private sealed class ToggleCheck
    {
        public bool initialNetwork;

        public System.DateTime machineAt;

        public GroupCheck groupCheck;

        /// <summary>
        /// initialNetwork and machineAt are baselines taken before a toggle. NetworkChanged detects
        /// the flip and NetworkRestored detects the return to the baseline.
        /// </summary>
        internal bool NetworkChanged()
        {
            return (groupCheck.steps.form.session.NetworkSnapshot.Enabled != initialNetwork);
        }

        internal bool NetworkRestored()
        {
            return (groupCheck.steps.form.session.NetworkSnapshot.Enabled == initialNetwork);
        }

        internal bool MachineRefreshed()
        {
            // Only a strictly later end time counts as a refreshed machine snapshot.
            return (groupCheck.steps.form.session.Machine.Snapshot.EndUtc > machineAt);
        }
    }

    private sealed class ProcessCheck
    {
        public ProcessEntity process;

        public GroupCheck groupCheck;

        internal bool IsShown()
        {
            return System.Linq.Enumerable.Any(groupCheck.steps.form.scene.Items, IsProcessItem);
        }

        internal bool IsProcessItem(SceneItem i)
        {
            return i.Key == process.Key;
        }
    }

    private sealed class FlowTalk
    {
        public NetworkFlow[] flows;
        public (NetworkFlow first, NetworkFlow second) talk;

        public GroupCheck groupCheck;

        internal (NetworkFlow first, NetworkFlow second) WithPeer(NetworkFlow f)
        {
            // Finds a flow from a different process whose ports mirror f. For example, f with
            // local 5000 and remote 443 pairs with a flow that has local 443 and remote 5000. The
            // second element is null when no such flow exists.
            return (f, System.Linq.Enumerable.FirstOrDefault(flows, (NetworkFlow o) => (o.LocalPort == f.RemotePort && o.RemotePort == f.LocalPort) && (o.ProcessKey != f.ProcessKey)));
        }

        internal bool IsFirstTalker(SceneItem i)
        {
            // Matches a process item keyed by the first talker's process, or one whose MemberKeys
            // contain that process.
            return i.IsProcess && (i.Key == talk.first.ProcessKey || i.MemberKeys != null && System.Linq.Enumerable.Contains(i.MemberKeys, talk.first.ProcessKey));
        }

        internal bool IsSecondTalker(SceneItem i)
        {
            return i.IsProcess && (i.Key == talk.second.ProcessKey || i.MemberKeys != null && System.Linq.Enumerable.Contains(i.MemberKeys, talk.second.ProcessKey));
        }
    }

    private sealed class FlowPeers
    {
        public (NetworkFlow one, NetworkFlow two) p;

        internal bool IsFirst(SceneItem i)
        {
            // Uses the same rule as FlowTalk, applied to the pair stored in p.
            return i.IsProcess && (i.Key == p.one.ProcessKey || i.MemberKeys != null && System.Linq.Enumerable.Contains(i.MemberKeys, p.one.ProcessKey));
        }

        internal bool IsSecond(SceneItem i)
        {
            return i.IsProcess && (i.Key == p.two.ProcessKey || i.MemberKeys != null && System.Linq.Enumerable.Contains(i.MemberKeys, p.two.ProcessKey));
        }
    }

    private sealed class FlowLineCheck
    {
        public SceneItem one;
        public SceneItem two;

        public FlowTalk flowTalk;

        internal bool IsLinked()
        {
            var a = flowTalk.groupCheck.steps.form.scene;
            if (((object)a) == null) return false;
            return a.LineBindings != null && System.Linq.Enumerable.Any(a.LineBindings, Connects);
        }

        internal bool Connects(SceneLineBinding b)
        {
            // Order-independent: a binding matches whichever of the two items is on its A side.
            return b.AKey == one.Key && b.BKey == two.Key || b.AKey == two.Key && b.BKey == one.Key;
        }
    }

    private sealed class CountryClick
    {
        public System.Numerics.Vector2 at;
        public string busiest;

        public FlowTalk flowTalk;

        /// <summary>
        /// Simulates a left click at the stored point: move, down, then up, with frames between
        /// steps and three frames at the end for the click to take effect.
        /// </summary>
        internal async System.Threading.Tasks.Task ClickAt()
        {
            var a = (int)(at.X);
            var b = (int)(at.Y);
            flowTalk.groupCheck.steps.form.OnMouseMove(flowTalk.groupCheck.steps.form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), a, b, (0)));
            await flowTalk.groupCheck.steps.form.Frames(2);
            flowTalk.groupCheck.steps.form.OnMouseDown(flowTalk.groupCheck.steps.form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, (1), a, b, (0)));
            await flowTalk.groupCheck.steps.form.Frames(2);
            flowTalk.groupCheck.steps.form.OnMouseUp(flowTalk.groupCheck.steps.form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, (1), a, b, (0)));
            await flowTalk.groupCheck.steps.form.Frames(3);
        }

        internal bool IsBusiestFilter(FilterClause c)
        {
            // Matches only include clauses on Country whose values contain the busiest country;
            // exclusions never match.
            return c.Field == FilterField.Country && !c.Exclude && System.Linq.Enumerable.Contains(c.Values, busiest);
        }
    }
}
