/*
 * Names the two environments the application can run in.
 */
namespace Bellalio.Config;

public enum AppEnvironment
{
    Development,
    Production
}
