using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Albetro.LocalApi.Data;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    public partial class AddUserWebEmail : Migration
    {
    }
}
