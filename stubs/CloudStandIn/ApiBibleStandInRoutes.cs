/*
 * Serves the v1 routes from the local bible.db and never checks the api-key header that API.Bible
 * requires on every request. It reads no query options, so the version list is never filtered by
 * language as API.Bible's can be. Each object carries only a few of API.Bible's fields.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using TelriRix.Application.Scripture;

namespace TelriRix.CloudStandIn;

/// <summary>
/// Stand-in for API.Bible (ApiBible:BaseUrl, the v1 routes ApiBibleService and ApiBibleCatalogService
/// call): it serves every version of the shipped bible.db, under the id "api-" + its local id, in
/// API.Bible's JSON shape: the version list, a version's books, a chapter as text with bracketed
/// verse numbers, and one verse.
/// </summary>
public static class ApiBibleStandInRoutes
{
    private const string IdPrefix = "api-";

    public static void Map(WebApplication app, string databasePath)
    {
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly
        }.ToString();

        app.MapGet("v1/bibles", async () =>
        {
            await using var db = new SqliteConnection(connectionString);
            var versions = await db.QueryAsync<(string Id, string Name, string Abbreviation, string Language)>(
                "SELECT id, name, abbreviation, language FROM Versions ORDER BY id");
            return Results.Ok(new
            {
                data = versions.Select(v => new
                {
                    id = IdPrefix + v.Id,
                    name = v.Name + " (API.Bible stand-in)",
                    abbreviation = v.Abbreviation,
                    language = new { name = v.Language },
                    type = "text"
                })
            });
        });

        app.MapGet("v1/bibles/{bibleId}/books", async (string bibleId) =>
        {
            await using var db = new SqliteConnection(connectionString);
            var books = await db.QueryAsync<string>(
                "SELECT book_id FROM Verses WHERE version_id = @version GROUP BY book_id ORDER BY MIN(rowid)",
                new { version = LocalId(bibleId) });
            return Results.Ok(new
            {
                data = books.Select(id => new
                {
                    id,
                    name = BibleBookIndex.FindBookById(id)?.Name ?? id,
                    abbreviation = id
                })
            });
        });

        // API.Bible returns chapter content as HTML by default and honours options such as
        // content-type, but this stub always answers with plain text.
        app.MapGet("v1/bibles/{bibleId}/chapters/{chapterId}", async (string bibleId, string chapterId) =>
        {
            var parts = chapterId.Split('.');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var chapter))
                return Results.NotFound();

            await using var db = new SqliteConnection(connectionString);
            var verses = (await db.QueryAsync<(int Verse, string Text)>(
                "SELECT verse, text FROM Verses WHERE version_id = @version AND book_id = @book AND chapter = @chapter ORDER BY verse",
                new { version = LocalId(bibleId), book = parts[0], chapter })).ToList();
            if (verses.Count == 0)
                return Results.NotFound();

            return Results.Ok(new
            {
                data = new
                {
                    id = chapterId,
                    bibleId,
                    bookId = parts[0],
                    number = parts[1],
                    reference = $"{BibleBookIndex.FindBookById(parts[0])?.Name ?? parts[0]} {chapter}",
                    content = string.Join(" ", verses.Select(v => $"[{v.Verse}] {v.Text}"))
                }
            });
        });

        app.MapGet("v1/bibles/{bibleId}/verses/{verseId}", async (string bibleId, string verseId) =>
        {
            var parts = verseId.Split('.');
            if (parts.Length != 3 || !int.TryParse(parts[1], out var chapter) || !int.TryParse(parts[2], out var verse))
                return Results.NotFound();

            await using var db = new SqliteConnection(connectionString);
            var found = await db.QueryFirstOrDefaultAsync<(string Reference, string Text)>(
                "SELECT reference, text FROM Verses WHERE version_id = @version AND book_id = @book AND chapter = @chapter AND verse = @verse",
                new { version = LocalId(bibleId), book = parts[0], chapter, verse });
            return found.Text is null
                ? Results.NotFound()
                : Results.Ok(new { data = new { id = verseId, bibleId, reference = found.Reference, content = found.Text } });
        });
    }

    private static string LocalId(string bibleId) =>
        bibleId.StartsWith(IdPrefix, StringComparison.Ordinal) ? bibleId[IdPrefix.Length..] : bibleId;
}
