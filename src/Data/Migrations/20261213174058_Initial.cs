/*
 * Creates the fingate_host schema and three tables in it: a background job store, an event inbox
 * and an event outbox. Each table is keyed only by its Guid Id column, with no further indexes or
 * foreign keys. All timestamps are stored without a time zone. Down drops the three tables but
 * leaves the schema in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Welrivel.Fingate.ModuleHost.Data.Migrations
{
    /// <summary>The host's tables: background jobs, event outbox and event inbox.</summary>
    [DbContext(typeof(ModuleHostDbContext))]
    [Migration("20261213174058_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table below is created in this schema, so the schema must exist first.
            migrationBuilder.EnsureSchema(
                name: "fingate_host");

            // Each job keeps its name, its serialized arguments as text, a retry count and the
            // time of its next try. IsAbandoned flags a job that has been given up on.
            migrationBuilder.CreateTable(
                name: "AbpBackgroundJobs",
                schema: "fingate_host",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JobName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    JobArgs = table.Column<string>(type: "text", nullable: false),
                    TryCount = table.Column<short>(type: "smallint", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    NextTryTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    IsAbandoned = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AbpBackgroundJobs", x => x.Id);
                });

            // Each inbox row holds the incoming message id (up to 128 characters), the event name,
            // the raw bytes and a Processed flag. No unique index is laid on MessageId here.
            migrationBuilder.CreateTable(
                name: "AbpEventInbox",
                schema: "fingate_host",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    MessageId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    EventName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    EventData = table.Column<byte[]>(type: "bytea", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Processed = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AbpEventInbox", x => x.Id);
                });

            // The outbox has no processed flag; a row holds only the event name, the raw bytes and
            // the creation time.
            migrationBuilder.CreateTable(
                name: "AbpEventOutbox",
                schema: "fingate_host",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EventName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    EventData = table.Column<byte[]>(type: "bytea", nullable: false),
                    CreationTime = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AbpEventOutbox", x => x.Id);
                });
        }

        /// <summary>
        /// Drops the tables Up created. With no foreign keys between them the order does not
        /// matter, and the fingate_host schema stays.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AbpBackgroundJobs",
                schema: "fingate_host");

            migrationBuilder.DropTable(
                name: "AbpEventInbox",
                schema: "fingate_host");

            migrationBuilder.DropTable(
                name: "AbpEventOutbox",
                schema: "fingate_host");
        }
    }
}
