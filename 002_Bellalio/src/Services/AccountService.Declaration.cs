using MySqlConnector;
using Microsoft.Win32;
using Serilog;
using Bellalio.Models;

namespace Bellalio.Services
{
    public partial class AccountService : IAccountService, ILicenseCacheInvalidation
    {
    }
}
