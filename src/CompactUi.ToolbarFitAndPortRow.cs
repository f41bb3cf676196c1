namespace BrariVo;

// The halves the files toolbar fit and the port row lack: their stored values and their equality.
public sealed partial class CompactUi
{
    /// <summary>What fits in a Files panel's toolbar: the edit tools, the view and sort buttons, the places, and the filter chip's width.</summary>
    internal readonly partial struct FilesToolbarFit
    {
        readonly bool edit, viewSort, places;
        readonly float chip;

        public FilesToolbarFit(bool Edit, bool ViewSort, bool Places, float Chip)
        {
            edit = Edit;
            viewSort = ViewSort;
            places = Places;
            chip = Chip;
        }

        public bool Edit => edit;
        public bool ViewSort => viewSort;
        public bool Places => places;
        public float Chip => chip;

        public static bool operator ==(FilesToolbarFit left, FilesToolbarFit right) => left.Equals(right);
        public static bool operator !=(FilesToolbarFit left, FilesToolbarFit right) => !left.Equals(right);
        public override string ToString() => $"FilesToolbarFit {{ Edit = {Edit}, ViewSort = {ViewSort}, Places = {Places}, Chip = {Chip} }}";
    }

    private readonly partial struct PortRow
    {
        public bool Equals(PortRow other) =>
            ProcessKey == other.ProcessKey && Program == other.Program && Executable == other.Executable && Pid == other.Pid
            && Protocol == other.Protocol && Address == other.Address && Port == other.Port && Reachable == other.Reachable
            && Since == other.Since;

        public override bool Equals(object? obj) => obj is PortRow other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(HashCode.Combine(ProcessKey, Program, Executable, Pid), Protocol, Address, Port, Reachable, Since);

        public static bool operator ==(PortRow left, PortRow right) => left.Equals(right);
        public static bool operator !=(PortRow left, PortRow right) => !left.Equals(right);
    }
}
