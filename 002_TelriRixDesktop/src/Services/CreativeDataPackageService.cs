/*
 * Defines the shape of a creative-data package: a versioned container of songs, stage theme
 * presets and media assets whose file bytes travel inline as Base64 text next to a SHA-256 string.
 * It also defines the record of counts and warnings that an import reports.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using TelriRix.Application.DTOs;
using TelriRix.Application.Interfaces;
using TelriRix.Domain.Entities;

namespace TelriRix.Desktop.Services;

public sealed record CreativeDataImportResult(
    int SongsAdded,
    int SongsSkipped,
    int ThemesAdded,
    int ThemesSkipped,
    int MediaAssetsRestored,
    IReadOnlyList<string> Warnings);

public sealed class CreativeDataPackage
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Set to the UTC time when the object is constructed; a value read from a package replaces it.
    /// </summary>
    public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
    public List<SongDto> Songs { get; set; } = [];
    public List<StageThemePresetDto> Themes { get; set; } = [];
    public List<CreativeDataMediaAssetDto> MediaAssets { get; set; } = [];
}

public sealed class CreativeDataMediaAssetDto
{
    public string AssetId { get; set; } = "";
    public string? OriginalPath { get; set; }
    public string FileName { get; set; } = "";
    public string MimeType { get; set; } = "application/octet-stream";
    public string Sha256 { get; set; } = "";
    public string DataBase64 { get; set; } = "";
}
