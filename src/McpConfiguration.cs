using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>
/// Copyable MCP client configuration for Claude Desktop, Claude Code and Codex. Claude Code's
/// native setup command is shown as well as the file-based Desktop/Codex configuration.
/// </summary>
internal static class McpConfiguration
{
	public static string ClaudeDesktop(string executablePath) =>
		JsonSerializer.Serialize(new {
			mcpServers = new { brarivo = new { command = executablePath, args = new[] { "--mcp" } } },
		}, new JsonSerializerOptions {
			WriteIndented = true,
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		});

	public static string ClaudeCode(string executablePath) =>
		"claude mcp add brarivo -- '" + executablePath.Replace("'", "''") + "' --mcp";

	// Codex's native stdio shape is TOML: command = path and args = ["--mcp"].
	public static string Codex(string executablePath) =>
		"[mcp_servers.brarivo]\ncommand = " + TomlString(executablePath) + "\nargs = [\"--mcp\"]";

	private static string TomlString(string value)
	{
		var text = new StringBuilder("\"");
		foreach (char c in value) {
			string escaped = c switch {
				'"' => "\\\"",
				'\\' => "\\\\",
				'\b' => "\\b",
				'\f' => "\\f",
				'\n' => "\\n",
				'\r' => "\\r",
				'\t' => "\\t",
				_ => c < ' ' || c == '\u007F' ? "\\u" + ((int)c).ToString("X4") : c.ToString(),
			};
			text.Append(escaped);
		}
		return text.Append('"').ToString();
	}
}
