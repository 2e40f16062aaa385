using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LorlaVel.Core.ClipboardHistory.Entities;
using LorlaVel.Core.ClipboardHistory.Models;
using LorlaVel.Core.ClipboardHistory.Services;
using LorlaVel.Core.Paste.Entities;
using LorlaVel.Core.Paste.Models;
using LorlaVel.Core.Paste.Services;
using LorlaVel.Desktop;
using LorlaVel.Desktop.Messages;
using LorlaVel.Desktop.Services;

namespace LorlaVel.Desktop.ViewModels;

internal sealed record SourceChoice(string Key, string Label);

internal sealed record TypeChoice(EntryTypeFilter Key, string Label);
