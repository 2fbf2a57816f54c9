/*
 * Lets a row in e_document_requests point to either a check or a reservation. Up makes CheckId
 * optional, adds a ReservationId column with a unique index and a foreign key, and adds a check
 * constraint requiring exactly one of the two. Down undoes these steps in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20261103145218_AddStayEDocumentRequests")]
    public partial class AddStayEDocumentRequests : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CheckId must accept null before the constraint can allow rows that have a
            // ReservationId instead.
            migrationBuilder.AlterColumn<Guid>(
                name: "CheckId",
                schema: "albetro",
                table: "e_document_requests",
                type: "uuid",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uuid");

            migrationBuilder.AddColumn<Guid>(
                name: "ReservationId",
                schema: "albetro",
                table: "e_document_requests",
                type: "uuid",
                nullable: true);

            // PostgreSQL counts nulls as distinct in a unique index, so check-based rows can share
            // a null ReservationId. Each reservation can still have at most one request.
            migrationBuilder.CreateIndex(
                name: "IX_e_document_requests_ReservationId",
                schema: "albetro",
                table: "e_document_requests",
                column: "ReservationId",
                unique: true);

            // Passes only when exactly one of the two columns is set. For example, CheckId set and
            // ReservationId null gives true <> false, which passes; both null gives false <>
            // false, which fails. Existing rows already have a CheckId and a null ReservationId,
            // so they pass.
            migrationBuilder.AddCheckConstraint(
                name: "CK_e_document_requests_source",
                schema: "albetro",
                table: "e_document_requests",
                sql: "(\"CheckId\" IS NULL) <> (\"ReservationId\" IS NULL)");

            // With Restrict, deleting a reservation that a request still references fails.
            migrationBuilder.AddForeignKey(
                name: "FK_e_document_requests_reservations_ReservationId",
                schema: "albetro",
                table: "e_document_requests",
                column: "ReservationId",
                principalSchema: "albetro",
                principalTable: "reservations",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key, index and constraint all depend on ReservationId, so they are
            // dropped before the column is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_e_document_requests_reservations_ReservationId",
                schema: "albetro",
                table: "e_document_requests");

            migrationBuilder.DropIndex(
                name: "IX_e_document_requests_ReservationId",
                schema: "albetro",
                table: "e_document_requests");

            migrationBuilder.DropCheckConstraint(
                name: "CK_e_document_requests_source",
                schema: "albetro",
                table: "e_document_requests");

            migrationBuilder.DropColumn(
                name: "ReservationId",
                schema: "albetro",
                table: "e_document_requests");

            // Runs last because rows that used ReservationId have a null CheckId until this step
            // makes the column required.
            migrationBuilder.AlterColumn<Guid>(
                name: "CheckId",
                schema: "albetro",
                table: "e_document_requests",
                type: "uuid",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uuid",
                oldNullable: true);
        }
    }
}
