using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

// The capability HasHost reads: this viewer hosts the application (ApplicationHost, --background).
[assembly: System.Reflection.AssemblyMetadata("BrariVo.ApplicationHost", "1")]

namespace BrariVo;

static class ApplicationCapabilities
{
    /// <summary>
    /// Reads the managed assembly next to the executable, or the executable itself when it is the
    /// managed assembly, without loading it. Hosting is supported
    /// only when it has AssemblyMetadata("BrariVo.ApplicationHost", "1").
    /// </summary>
    internal static bool HasHost(string executable)
    {
        try
        {
            // Wide sharing lets the check run while the file is being replaced or deleted.
            // A framework build has no separate .dll: the executable is the managed assembly.
            var managed = Path.ChangeExtension(executable, ".dll");
            using var file = File.Open(File.Exists(managed) ? managed : executable, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var pe = new PEReader(file);
            if (!pe.HasMetadata) return false;
            var reader = pe.GetMetadataReader();
            foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = reader.GetCustomAttribute(handle);
                if (attribute.Constructor.Kind != HandleKind.MemberReference) continue;
                var member = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                if (member.Parent.Kind != HandleKind.TypeReference) continue;
                var type = reader.GetTypeReference((TypeReferenceHandle)member.Parent);
                if (reader.GetString(type.Namespace) != "System.Reflection" ||
                    reader.GetString(type.Name) != "AssemblyMetadataAttribute") continue;
                var blob = reader.GetBlobReader(attribute.Value);
                // Custom attribute blobs begin with prolog 1, followed by the key and value
                // strings of the constructor.
                if (blob.ReadUInt16() == 1 && blob.ReadSerializedString() == "BrariVo.ApplicationHost" &&
                    blob.ReadSerializedString() == "1") return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException or
            InvalidOperationException or ArgumentException) { }
        return false;
    }
}
