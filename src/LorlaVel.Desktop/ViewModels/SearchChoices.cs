/*
 * Records pair a search key with a label, and enums list entry-type filters and content
 * representations.
 */
namespace LorlaVel.Desktop.ViewModels;

internal sealed record SourceChoice(string Key, string Label);

internal sealed record TypeChoice(EntryTypeFilter Key, string Label);

internal enum EntryTypeFilter { All, Text, Image, Link, Code, Private }

internal enum ContentRepresentation { Original, ExtractedText }
