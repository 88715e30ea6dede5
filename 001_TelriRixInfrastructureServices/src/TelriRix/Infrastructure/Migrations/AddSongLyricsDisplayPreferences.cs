/*
 * An Entity Framework Core migration that adds three nullable display-setting columns to the Songs
 * table in Up and drops the same three in Down.
 */
namespace TelriRix.Infrastructure.Migrations;

public class AddSongLyricsDisplayPreferences : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Nullable columns let existing song rows stay valid without a default value; maxLength 16
        // matches the varchar(16) store type.
        migrationBuilder.AddColumn<string>(
            name: "LyricsDisplayMode",
            table: "Songs",
            type: "character varying(16)",
            maxLength: 16,
            nullable: true);
        // The uuid store type is a PostgreSQL column type.
        migrationBuilder.AddColumn<System.Guid>(
            name: "LyricsThemeId",
            table: "Songs",
            type: "uuid",
            nullable: true);
        migrationBuilder.AddColumn<bool>(
            name: "WrapLongLyricsLines",
            table: "Songs",
            type: "boolean",
            nullable: true);
    }

    protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any values stored in these columns.
        migrationBuilder.DropColumn("LyricsDisplayMode", "Songs");
        migrationBuilder.DropColumn("LyricsThemeId", "Songs");
        migrationBuilder.DropColumn("WrapLongLyricsLines", "Songs");
    }
}
