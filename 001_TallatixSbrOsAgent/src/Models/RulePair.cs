/*
 * Pairs a directory with a file extension as one rule entry.
 */
namespace Tallatix.Sbr.OsAgent.Models;

internal record RulePair(string Directory, string Extension);
