/*
 * Holds the live-cast view model's passage state as observable fields, which the CommunityToolkit
 * generator turns into public properties that raise change notifications; the defaults open
 * Genesis chapter 1 with the Bible tab active.
 */
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Media;
using Velopack;
using Velopack.Sources;
using QRCoder;
using System.Net.Sockets;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace TelriRix.Desktop.ViewModels;

public partial class LiveCastViewModel
{
    /// <summary>
    /// Starts as StageCanvasState.Empty rather than null, so the property has a value before any
    /// stage state is assigned.
    /// </summary>
    [ObservableProperty]
    private StageCanvasState _currentStageCanvasState = StageCanvasState.Empty;

    [ObservableProperty]
    private string _currentBookId = "GEN";

    [ObservableProperty]
    private string _currentBookName = "Genesis";

    [ObservableProperty]
    private int _currentChapter = 1;

    /// <summary>
    /// The default "Genesis 1" joins the default book name and chapter, but nothing in this file
    /// updates it when those change.
    /// </summary>
    [ObservableProperty]
    private string _chapterTitle = "Genesis 1";

    [ObservableProperty]
    private bool _isBibleTabActive = true;

    /// <summary>
    /// Nullable, so it holds null whenever no song is set.
    /// </summary>
    [ObservableProperty]
    private SongDto? _lyricsPendingDeleteSong;
}
