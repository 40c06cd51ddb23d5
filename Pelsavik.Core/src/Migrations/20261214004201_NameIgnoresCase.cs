/*
 * Switches the Name columns of Projects and Activities to SQLite's NOCASE collation, so equality
 * and ordering on them ignore case; Down restores the default binary collation.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelsavik.Core.Migrations
{
    /// <inheritdoc />
    public partial class NameIgnoresCase : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite cannot change a column's collation in place, so the EF Core SQLite provider
            // rebuilds the table here. NOCASE folds only ASCII letters: "alpha" equals "ALPHA",
            // but "ä" and "Ä" still differ.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Projects",
                type: "TEXT",
                nullable: false,
                collation: "NOCASE",
                oldClrType: typeof(string),
                oldType: "TEXT");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Activities",
                type: "TEXT",
                nullable: false,
                collation: "NOCASE",
                oldClrType: typeof(string),
                oldType: "TEXT");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rows are kept; only comparisons on Name become case-sensitive again.
            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Projects",
                type: "TEXT",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldCollation: "NOCASE");

            migrationBuilder.AlterColumn<string>(
                name: "Name",
                table: "Activities",
                type: "TEXT",
                nullable: false,
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldCollation: "NOCASE");
        }
    }
}
