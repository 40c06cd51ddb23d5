/*
 * Builds the first SQLite schema: thirteen tables, their keys, set-null links from projects to
 * customers and from activities to groups, cascading links from time entries to projects and
 * activities, and the indexes the model declares. Up creates each referenced table before the
 * tables that point at it, and Down drops in the opposite direction. Guids, dates and times are
 * kept as TEXT, flags as INTEGER and day fractions as REAL, as the SQLite provider maps them.
 * Soft-deleted rows stay in their tables, so the foreign-key actions only fire when a row is
 * really removed.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelsavik.Core.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ActivityGroups and Customers come first because Activities and Projects, created
            // further down, hold foreign keys to them; neither table has IsDeleted, so their rows
            // are removed outright.
            migrationBuilder.CreateTable(
                name: "ActivityGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key is TEXT with no database default, so ids come from the
                    // application; CreatedUtc has no default either and is filled by PelsavikDb
                    // when an added row still holds the default value.
                    table.PrimaryKey("PK_ActivityGroups", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Customers keeps only a name and description; projects point at it, not the
                    // other way round.
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // Vacation, PublicHoliday and Illness are REAL day fractions (half a day is 0.5);
            // TargetOverrideMinutes is the only nullable number, keeping NULL (no override) apart
            // from 0 (no target that day).
            migrationBuilder.CreateTable(
                name: "DayRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Vacation = table.Column<double>(type: "REAL", nullable: false),
                    PublicHoliday = table.Column<double>(type: "REAL", nullable: false),
                    Illness = table.Column<double>(type: "REAL", nullable: false),
                    StandbyMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    CorrectionMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetOverrideMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    VacationCorrection = table.Column<double>(type: "REAL", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Id key alone would allow two rows for one user and date; the unique
                    // index near the end of Up adds that rule.
                    table.PrimaryKey("PK_DayRecords", x => x.Id);
                });

            // Stores a hash of each device token, not the token; IsDeleted keeps a removed
            // device's row in the table.
            migrationBuilder.CreateTable(
                name: "PairedDevices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    TokenHash = table.Column<string>(type: "TEXT", nullable: false),
                    LastSyncUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Like every Guid key here, this Id is kept as TEXT.
                    table.PrimaryKey("PK_PairedDevices", x => x.Id);
                });

            // ProjectId has no foreign key and ActivityIds is a single TEXT column, so the
            // database checks neither against Projects or Activities, and removing a project
            // leaves its budget rows.
            migrationBuilder.CreateTable(
                name: "ProjectBudgets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    BookDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ValidFrom = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    ActivityIds = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // BookDate and ValidFrom are DateOnly values kept as TEXT.
                    table.PrimaryKey("PK_ProjectBudgets", x => x.Id);
                });

            // Kind and Days are plain integers, SingleShot and Enabled INTEGER 0 or 1;
            // LastAcknowledged and SnoozedUntil are nullable times.
            migrationBuilder.CreateTable(
                name: "Reminders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    RepeatMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Days = table.Column<int>(type: "INTEGER", nullable: false),
                    SingleShot = table.Column<bool>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastAcknowledged = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SnoozedUntil = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Reminders is one of the five tables with IsDeleted; its rows stay after
                    // deletion.
                    table.PrimaryKey("PK_Reminders", x => x.Id);
                });

            // A key-value table with no Id and no CreatedUtc; LicenseService keeps the trial start
            // here as yyyy-MM-dd text.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The text Key is the primary key, so a second row with the same key fails;
                    // LicenseService therefore updates an existing row instead of adding one.
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // Has no CreatedUtc; AppliedUtc is set by whatever writes the row, and DeviceId has no
            // foreign key to PairedDevices.
            migrationBuilder.CreateTable(
                name: "SyncOpLogs",
                columns: table => new
                {
                    OpId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AppliedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Keyed by OpId rather than a generated Id, so each operation id can be stored
                    // once; inserting the same OpId again fails on the key.
                    table.PrimaryKey("PK_SyncOpLogs", x => x.OpId);
                });

            // Seven integer target columns, one per weekday, plus VacationDaysPerYear as REAL so
            // fractional days fit.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WindowsName = table.Column<string>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    TargetMonday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetTuesday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetWednesday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetThursday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetFriday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetSaturday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetSunday = table.Column<int>(type: "INTEGER", nullable: false),
                    VacationDaysPerYear = table.Column<double>(type: "REAL", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // Repeats the weekday targets and VacationDaysPerYear of Users with a UserId and
            // ValidFrom; UserId here, in DayRecords and in TimeEntries has no foreign key to
            // Users.
            migrationBuilder.CreateTable(
                name: "WorkModels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ValidFrom = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    TargetMonday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetTuesday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetWednesday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetThursday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetFriday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetSaturday = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetSunday = table.Column<int>(type: "INTEGER", nullable: false),
                    VacationDaysPerYear = table.Column<double>(type: "REAL", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WorkModels", x => x.Id);
                });

            // Created after ActivityGroups because GroupId references it; GroupId is nullable,
            // which SetNull needs.
            migrationBuilder.CreateTable(
                name: "Activities",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IsProductive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTravel = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCounted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Factor = table.Column<double>(type: "REAL", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    ShowInSelection = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key first, then the link to ActivityGroups.
                    table.PrimaryKey("PK_Activities", x => x.Id);
                    // Deleting a group sets GroupId to NULL in its activities instead of deleting
                    // them, matching the Group relation configured in PelsavikDb.
                    table.ForeignKey(
                        name: "FK_Activities_ActivityGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "ActivityGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // HourlyRate is a decimal that the SQLite provider keeps as TEXT; BudgetMinutes and
            // CustomerId are nullable.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    BudgetMinutes = table.Column<int>(type: "INTEGER", nullable: true),
                    HourlyRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    Color = table.Column<string>(type: "TEXT", nullable: true),
                    ShowInSelection = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key first, then the link to Customers.
                    table.PrimaryKey("PK_Projects", x => x.Id);
                    // Removing a customer keeps its projects and sets their CustomerId to NULL;
                    // projects marked IsDeleted are unlinked too because their rows still exist.
                    table.ForeignKey(
                        name: "FK_Projects_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Created last because it references both Activities and Projects. IsProductive,
            // IsTravel, IsCounted and Factor are stored on each entry beside ActivityId;
            // ModifiedUtc is NOT NULL and PelsavikDb writes it on every add and update.
            migrationBuilder.CreateTable(
                name: "TimeEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ActivityId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Start = table.Column<DateTime>(type: "TEXT", nullable: false),
                    End = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSeen = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    IsPause = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsProductive = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsTravel = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCounted = table.Column<bool>(type: "INTEGER", nullable: false),
                    Factor = table.Column<double>(type: "REAL", nullable: false),
                    ModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsDeleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Like the other Guid keys, the id is TEXT supplied by the application.
                    table.PrimaryKey("PK_TimeEntries", x => x.Id);
                    // Cascade removes an activity's entries only when the Activities row itself is
                    // deleted; an activity marked IsDeleted keeps its entries.
                    table.ForeignKey(
                        name: "FK_TimeEntries_Activities_ActivityId",
                        column: x => x.ActivityId,
                        principalTable: "Activities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Same for projects: entries go only when the Projects row is physically
                    // deleted.
                    table.ForeignKey(
                        name: "FK_TimeEntries_Projects_ProjectId",
                        column: x => x.ProjectId,
                        principalTable: "Projects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EF Core indexes each foreign key column by convention; this index and the ones on
            // CustomerId, ActivityId and ProjectId come from that.
            migrationBuilder.CreateIndex(
                name: "IX_Activities_GroupId",
                table: "Activities",
                column: "GroupId");

            // Unique: a second DayRecord for the same UserId and Date fails to insert, so a day's
            // values must be updated in place.
            migrationBuilder.CreateIndex(
                name: "IX_DayRecords_UserId_Date",
                table: "DayRecords",
                columns: new[] { "UserId", "Date" },
                unique: true);

            // Non-unique index matching HasIndex on TokenHash in PelsavikDb; it serves lookups of
            // a device by hash.
            migrationBuilder.CreateIndex(
                name: "IX_PairedDevices_TokenHash",
                table: "PairedDevices",
                column: "TokenHash");

            // Also used when the database nulls CustomerId after a customer is removed.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_CustomerId",
                table: "Projects",
                column: "CustomerId");

            // Also used by the cascade when an Activities row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TimeEntries_ActivityId",
                table: "TimeEntries",
                column: "ActivityId");

            // Also used by the cascade when a Projects row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TimeEntries_ProjectId",
                table: "TimeEntries",
                column: "ProjectId");

            // Composite (UserId, Start) matching PelsavikDb; EF Core's SQLite text format for
            // DateTime sorts in time order, so range queries on Start can use it.
            migrationBuilder.CreateIndex(
                name: "IX_TimeEntries_UserId_Start",
                table: "TimeEntries",
                columns: new[] { "UserId", "Start" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references go first; TimeEntries must go before Activities and
            // Projects, and those before ActivityGroups and Customers, so no remaining foreign key
            // names a dropped table.
            migrationBuilder.DropTable(
                name: "DayRecords");

            migrationBuilder.DropTable(
                name: "PairedDevices");

            migrationBuilder.DropTable(
                name: "ProjectBudgets");

            migrationBuilder.DropTable(
                name: "Reminders");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SyncOpLogs");

            // Its two foreign keys point at Activities and Projects, so it is dropped before them.
            migrationBuilder.DropTable(
                name: "TimeEntries");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "WorkModels");

            // Activities references ActivityGroups, so it is dropped before that table.
            migrationBuilder.DropTable(
                name: "Activities");

            // Projects references Customers, so it is dropped before that table.
            migrationBuilder.DropTable(
                name: "Projects");

            // No remaining table references ActivityGroups once Activities is gone.
            migrationBuilder.DropTable(
                name: "ActivityGroups");

            // Last, because Projects, its only dependant, is already dropped.
            migrationBuilder.DropTable(
                name: "Customers");
        }
    }
}
