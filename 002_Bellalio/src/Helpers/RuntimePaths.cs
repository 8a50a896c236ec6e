/*
 * Builds the paths of the state, readiness, identity and ownership files inside an instance
 * folder. It only combines strings and neither checks nor creates anything on disk.
 */
using System.IO;

namespace Bellalio.Helpers;

public static class RuntimePaths
{
    public static string GetRuntimeStatePath(string instanceFolder) =>
        Path.Combine(instanceFolder, "runtime-state.json");

    public static string GetReadyStatePath(string instanceFolder) =>
        Path.Combine(instanceFolder, "install.ready");

    public static string GetIdentityPath(string instanceFolder) =>
        Path.Combine(instanceFolder, "instance-identity.json");

    public static string GetOwnershipPath(string instanceFolder) =>
        Path.Combine(instanceFolder, "instance-ownership.json");
}
