/*
 * Describes one hosted module: its key, its assembly and its legacy mod ID.
 */
namespace FjordHorse;
internal sealed record ModuleDefinition(string Key, string Assembly, string LegacyId);
