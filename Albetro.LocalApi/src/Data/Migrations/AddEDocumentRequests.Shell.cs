using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddEDocumentRequests : Migration
    {
    }
}
