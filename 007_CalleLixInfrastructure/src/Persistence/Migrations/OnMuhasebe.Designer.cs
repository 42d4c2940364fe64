#nullable disable

using CalleLix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalleLix.Infrastructure.Persistence.Migrations
{
    public partial class OnMuhasebe : Migration
    {
    }
}
