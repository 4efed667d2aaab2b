using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Horizon.Recording.WebAPI.DB.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // AUTOINCREMENT makes SQLite never reuse an Id from a deleted row, at the cost of one
            // sqlite_sequence entry per table. An explicit Id above the current maximum moves the
            // counter forward. Tables and columns match the PostgreSQL migration one for one; only
            // store types and key generation differ.
            migrationBuilder.CreateTable(
                name: "Accesslevels",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Accesslevels", x => x.Id);
                });

            // DateTime columns are TEXT, so ordering and range filters on Time compare strings.
            // That matches time order only while every value is written in the same format. No
            // zone offset is kept.
            migrationBuilder.CreateTable(
                name: "AuditTrail",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EventType = table.Column<int>(type: "INTEGER", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Message = table.Column<string>(type: "TEXT", nullable: true),
                    AuditType = table.Column<string>(type: "TEXT", nullable: true),
                    AffectedObject = table.Column<string>(type: "TEXT", nullable: true),
                    Time = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditTrail", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "AuthTokens",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    LogonType = table.Column<int>(type: "INTEGER", nullable: false),
                    RefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    UserJWT = table.Column<string>(type: "TEXT", nullable: true),
                    Registered = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthTokens", x => x.ID);
                });

            // Guid is stored as TEXT and bool as INTEGER 0 or 1, so raw SQL comparisons must use
            // those forms. Uuid has no default and no uniqueness here.
            migrationBuilder.CreateTable(
                name: "Entities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Dn = table.Column<string>(type: "TEXT", nullable: true),
                    IsGroup = table.Column<bool>(type: "INTEGER", nullable: false),
                    Uuid = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Entities", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "LocalUsers",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    IsAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    BuiltIn = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LocalUsers", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "Machines",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    IsTemplate = table.Column<bool>(type: "INTEGER", nullable: false),
                    RefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: true),
                    HorizonVersion = table.Column<string>(type: "TEXT", nullable: true),
                    LastSeen = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Machines", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "Privileges",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Privileges", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RecordingGroups",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SID = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecordingGroups", x => x.ID);
                });

            // SegmentID and SessionID have no foreign keys. SQLite neither checks them nor
            // cascades deletes from segments or sessions. Long columns map to INTEGER, which
            // SQLite holds as up to 64 bits.
            migrationBuilder.CreateTable(
                name: "Recordings",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SegmentID = table.Column<int>(type: "INTEGER", nullable: false),
                    SessionID = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastUpdate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ObjectState = table.Column<int>(type: "INTEGER", nullable: false),
                    ScreenID = table.Column<int>(type: "INTEGER", nullable: false),
                    ChunkSequence = table.Column<int>(type: "INTEGER", nullable: false),
                    RawFileName = table.Column<string>(type: "TEXT", nullable: true),
                    HeaderFileName = table.Column<string>(type: "TEXT", nullable: true),
                    FinalisedRecordingName = table.Column<string>(type: "TEXT", nullable: true),
                    RecordingSummaryFileName = table.Column<string>(type: "TEXT", nullable: true),
                    IV = table.Column<byte[]>(type: "BLOB", nullable: true),
                    RecordingSize = table.Column<long>(type: "INTEGER", nullable: false),
                    Resolution = table.Column<string>(type: "TEXT", nullable: true),
                    ScreenActivityTicks = table.Column<long>(type: "INTEGER", nullable: false),
                    ScreenIdleTicks = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recordings", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    BuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    Uuid = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // SessionID is unchecked by the database, as in Recordings.
            migrationBuilder.CreateTable(
                name: "Segments",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionID = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ObjectState = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalRecordingSize = table.Column<long>(type: "INTEGER", nullable: false),
                    ScreenCount = table.Column<int>(type: "INTEGER", nullable: false),
                    DisplayTopology = table.Column<string>(type: "TEXT", nullable: true),
                    UserActivityFileName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Segments", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "ServiceSettings",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ServiceConfigJson = table.Column<string>(type: "TEXT", nullable: true),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    platformVersion = table.Column<int>(type: "INTEGER", nullable: false),
                    ConfigGuid = table.Column<string>(type: "TEXT", nullable: true),
                    JWTTokenKey = table.Column<string>(type: "TEXT", nullable: true),
                    RecordingKey = table.Column<byte[]>(type: "BLOB", nullable: true),
                    KeyRecoveryKdfSalt = table.Column<byte[]>(type: "BLOB", nullable: true),
                    KeyRecoveryWrappedSalt = table.Column<string>(type: "TEXT", nullable: true),
                    KeyRecoveryVersion = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServiceSettings", x => x.ID);
                });

            migrationBuilder.CreateTable(
                name: "Sessions",
                columns: table => new
                {
                    ID = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    MachineName = table.Column<string>(type: "TEXT", nullable: true),
                    FarmOrPoolName = table.Column<string>(type: "TEXT", nullable: true),
                    LaunchID = table.Column<string>(type: "TEXT", nullable: true),
                    BrokerURL = table.Column<string>(type: "TEXT", nullable: true),
                    ClientIP = table.Column<string>(type: "TEXT", nullable: true),
                    ClientName = table.Column<string>(type: "TEXT", nullable: true),
                    ClientType = table.Column<string>(type: "TEXT", nullable: true),
                    IsExternal = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SessionType = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalSegments = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalRecordings = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalRecordingSize = table.Column<long>(type: "INTEGER", nullable: false),
                    IsProtected = table.Column<bool>(type: "INTEGER", nullable: false),
                    ObjectState = table.Column<int>(type: "INTEGER", nullable: false),
                    hasMetaData = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sessions", x => x.ID);
                });

            // Created after Accesslevels, Entities and Roles so its foreign keys can name them.
            // Cascades from those tables apply only while foreign key enforcement is on for the
            // connection.
            migrationBuilder.CreateTable(
                name: "Permissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessLevelId = table.Column<int>(type: "INTEGER", nullable: false),
                    Uuid = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Permissions_Accesslevels_AccessLevelId",
                        column: x => x.AccessLevelId,
                        principalTable: "Accesslevels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Permissions_Entities_EntityId",
                        column: x => x.EntityId,
                        principalTable: "Entities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Permissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Composite key with no identity column: both ids must be supplied, and each role and
            // privilege pair can exist once. Deleting either side removes the pair.
            migrationBuilder.CreateTable(
                name: "RolePrivileges",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false),
                    PrivilegeId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePrivileges", x => new { x.RoleId, x.PrivilegeId });
                    table.ForeignKey(
                        name: "FK_RolePrivileges_Privileges_PrivilegeId",
                        column: x => x.PrivilegeId,
                        principalTable: "Privileges",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_RolePrivileges_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Must follow Permissions. Deleting a permission, directly or by cascade, removes its
            // pool entitlements.
            migrationBuilder.CreateTable(
                name: "PoolEntitlements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PermissionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Pool = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PoolEntitlements", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PoolEntitlements_Permissions_PermissionId",
                        column: x => x.PermissionId,
                        principalTable: "Permissions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite treats NULLs as distinct in a unique index. Several unnamed access levels may
            // exist, but a non-null name appears only once.
            migrationBuilder.CreateIndex(
                name: "IX_Accesslevels_Name",
                table: "Accesslevels",
                column: "Name",
                unique: true);

            // Each non-null Dn appears once; null Dn values are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_Entities_Dn",
                table: "Entities",
                column: "Dn",
                unique: true);

            // Foreign key columns get no index automatically. These keep cascades and joins on
            // Permissions from scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_Permissions_AccessLevelId",
                table: "Permissions",
                column: "AccessLevelId");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_EntityId",
                table: "Permissions",
                column: "EntityId");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_RoleId",
                table: "Permissions",
                column: "RoleId");

            // One permission per role, entity and access level; a duplicate triple fails with a
            // unique constraint error.
            migrationBuilder.CreateIndex(
                name: "IX_Permissions_RoleId_EntityId_AccessLevelId",
                table: "Permissions",
                columns: new[] { "RoleId", "EntityId", "AccessLevelId" },
                unique: true);

            // Serves the cascade from Permissions and lookups of a permission's pools.
            migrationBuilder.CreateIndex(
                name: "IX_PoolEntitlements_PermissionId",
                table: "PoolEntitlements",
                column: "PermissionId");

            // Privilege names are unique when set.
            migrationBuilder.CreateIndex(
                name: "IX_Privileges_Name",
                table: "Privileges",
                column: "Name",
                unique: true);

            // The primary key leads with RoleId, so lookups by PrivilegeId alone, including the
            // cascade from Privileges, use this index.
            migrationBuilder.CreateIndex(
                name: "IX_RolePrivileges_PrivilegeId",
                table: "RolePrivileges",
                column: "PrivilegeId");

            migrationBuilder.CreateIndex(
                name: "IX_RolePrivileges_RoleId",
                table: "RolePrivileges",
                column: "RoleId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run dependents before principals: PoolEntitlements before Permissions, and
            // Permissions and RolePrivileges before Privileges, Accesslevels, Entities and Roles.
            // Dropping a principal first fails while enforced foreign keys still reference it.
            // Reverting removes every table and its data.
            migrationBuilder.DropTable(
                name: "AuditTrail");

            migrationBuilder.DropTable(
                name: "AuthTokens");

            migrationBuilder.DropTable(
                name: "LocalUsers");

            migrationBuilder.DropTable(
                name: "Machines");

            // Must precede the Permissions drop, which its foreign key references.
            migrationBuilder.DropTable(
                name: "PoolEntitlements");

            migrationBuilder.DropTable(
                name: "RecordingGroups");

            migrationBuilder.DropTable(
                name: "Recordings");

            migrationBuilder.DropTable(
                name: "RolePrivileges");

            migrationBuilder.DropTable(
                name: "Segments");

            migrationBuilder.DropTable(
                name: "ServiceSettings");

            migrationBuilder.DropTable(
                name: "Sessions");

            // Runs after PoolEntitlements and before the three tables it references.
            migrationBuilder.DropTable(
                name: "Permissions");

            migrationBuilder.DropTable(
                name: "Privileges");

            migrationBuilder.DropTable(
                name: "Accesslevels");

            migrationBuilder.DropTable(
                name: "Entities");

            // Roles goes last because Permissions and RolePrivileges both referenced it.
            migrationBuilder.DropTable(
                name: "Roles");
        }
    }
}
