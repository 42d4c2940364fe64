using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalleLix.Infrastructure.Persistence.Migrations
{
    public partial class InitialCreate : Migration
    {
    }
}
