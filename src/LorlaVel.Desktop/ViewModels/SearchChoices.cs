using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorlaVel.Desktop;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.ViewModels;

internal sealed record SourceChoice(string Key, string Label);

internal sealed record TypeChoice(EntryTypeFilter Key, string Label);

internal enum EntryTypeFilter { All, Text, Image, Link, Code, Private }

internal enum ContentRepresentation { Original, ExtractedText }
