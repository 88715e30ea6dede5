using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Desktop.Models;
using TelriRix.Desktop.Presentation;
using TelriRix.Desktop.Services;
using TelriRix.Domain.Entities;
using TelriRix.Desktop.ViewModels;
using TelriRix.Infrastructure.Bible;
using TelriRix.Desktop.ViewModels.LiveCast;
using TelriRix.Desktop.ViewModels.Quotes;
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
    /// Each [ObservableProperty] field gets a generated public property that raises change
    /// notifications, so bindings should use that property rather than the field.
    /// </summary>
    [ObservableProperty]
    private string _stagedText = string.Empty;

    [ObservableProperty]
    private string _stagedType = string.Empty;

    [ObservableProperty]
    private string _stagedVersion = string.Empty;

    /// <summary>
    /// Starts as StageCanvasState.Empty to match the empty staged text, type and version above.
    /// </summary>
    [ObservableProperty]
    private StageCanvasState _currentStageCanvasState = StageCanvasState.Empty;

    [ObservableProperty]
    private bool _isEditingStaged;

    /// <summary>
    /// Kept apart from StagedText so an edit can be dropped without changing what is staged.
    /// </summary>
    [ObservableProperty]
    private string _stagedEditText = string.Empty;

    [ObservableProperty]
    private string _currentPartialText = string.Empty;

    /// <summary>
    /// The book id, book name, chapter and title start on the same passage, so their defaults must
    /// change together.
    /// </summary>
    [ObservableProperty]
    private string _currentBookId = "GEN";

    [ObservableProperty]
    private string _currentBookName = "Genesis";

    [ObservableProperty]
    private int _currentChapter = 1;

    [ObservableProperty]
    private string _chapterTitle = "Genesis 1";

    [ObservableProperty]
    private string _bibleVersionLabel = string.Empty;

    [ObservableProperty]
    private bool _isCloudChapterLoading;

    /// <summary>
    /// The three tab flags start with only scripture active; nothing here keeps them exclusive when
    /// one is set.
    /// </summary>
    [ObservableProperty]
    private bool _isBibleTabActive = true;

    [ObservableProperty]
    private bool _isQuotesTabActive;

    [ObservableProperty]
    private bool _isLyricsTabActive;

    [ObservableProperty]
    private bool _isSearchFlyoutOpen;

    [ObservableProperty]
    private string _lyricsQuery = string.Empty;

    /// <summary>
    /// Starts at "all", which the filtering code must recognise as a filter value.
    /// </summary>
    [ObservableProperty]
    private string _lyricsLibraryFilter = "all";

    [ObservableProperty]
    private bool _isLyricsSearching;

    [ObservableProperty]
    private bool _isQuoteRefinementInProgress;

    [ObservableProperty]
    private LyricsSearchResultDto? _lyricsResult;

    [ObservableProperty]
    private LyricsSearchResultDto? _lyricsPreviewResult;

    [ObservableProperty]
    private LyricsPreviewDraft? _lyricsPreviewDraft;

    [ObservableProperty]
    private SongDto? _activeLyricsSong;

    /// <summary>
    /// Null means no song is waiting for a delete confirmation.
    /// </summary>
    [ObservableProperty]
    private SongDto? _lyricsPendingDeleteSong;

    /// <summary>
    /// Both lyrics modes start from DefaultLyricsMode.
    /// </summary>
    [ObservableProperty]
    private string _lyricsMode = DefaultLyricsMode;

    [ObservableProperty]
    private bool _wrapLongLyricsLines;

    [ObservableProperty]
    private bool _isLyricsEditing;

    [ObservableProperty]
    private bool _isLyricsSectionMode;

    [ObservableProperty]
    private bool _showLyricsDeleteConfirm;

    [ObservableProperty]
    private bool _isLyricsModalOpen;

    [ObservableProperty]
    private string _lyricsModalMode = DefaultLyricsMode;

    [ObservableProperty]
    private string _lyricsPasteTitle = string.Empty;
}
