using TelriRix.Application.Interfaces;
using TelriRix.Infrastructure.Services;

namespace TelriRix.CloudStandIn;

/// <summary>
/// bible/*: the cloud's Bible routes, handed to the first-commit Bible services. CompositeBibleService
/// serves the versions of the shipped bible.db through SqliteBibleService and every other version
/// through ApiBibleService; ApiBibleCatalogService lists API.Bible's versions. Both reach API.Bible at
/// ApiBible:BaseUrl (by default the stand-in's own ApiBibleStandInRoutes).
/// </summary>
public static class BibleRoutes
{
    public static void Map(RouteGroupBuilder authorized)
    {
        authorized.MapGet("bible/versions/cloud", (IBibleCatalogService catalog, CancellationToken ct) =>
            catalog.GetAvailableEnglishVersionsAsync(ct));

        authorized.MapGet("bible/chapters/{versionId}/{bookId}/{chapter:int}",
            (string versionId, string bookId, int chapter, CompositeBibleService bible) =>
                bible.GetChapterAsync(bookId, chapter, versionId));

        authorized.MapGet("bible/verses/{versionId}/{bookId}/{chapter:int}/{verse:int}",
            async (string versionId, string bookId, int chapter, int verse, CompositeBibleService bible) =>
                await bible.GetVerseAsync(bookId, chapter, verse, versionId) is { } found
                    ? Results.Ok(found)
                    : Results.NotFound());
    }
}
