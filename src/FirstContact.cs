/*
 * Immutable records for one timed program-to-address contact and a per-country address and program
 * tally.
 */
namespace BrariVo;

public sealed record FirstContact(DateTime Utc, string Program, string Executable, string ProcessKey, string Country, string Owner, string Address, bool NewProgram = false);
public sealed record PlaceDay(string Country, int Addresses, string[] Programs);
