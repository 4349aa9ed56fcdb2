/*
 * Lists the permissions a role can hold as bit flags, each a distinct power of two from 0x01 to
 * 0x80000, twenty in all.
 */
namespace Obratia.Stanza.Authentication
{
    /// <summary>
    /// Flags lets values combine with bitwise OR, for example ManageUsers | ManageAliases gives
    /// 0x03; no member equals zero.
    /// </summary>
    [Flags]
    public enum ActionType
    {
        ManageUsers = 0x01,

        ManageAliases = 0x02,

        ManageUserRoles = 0x04,

        CreateProjects = 0x08,

        DeleteProjects = 0x10,

        ModifyProjectSettings = 0x20,

        RunSttAtsOperations = 0x40,

        EditCaptions = 0x80,

        RunExportOperations = 0x100,

        DownloadExportResults = 0x200,

        ManageExportLocations = 0x400,

        ExtractCaptions = 0x800,

        ManagePrograms = 0x1000,

        ManageProjectsBackup = 0x2000,

        ManageLoadBalanceSettings = 0x4000,

        DeleteExportResults = 0x8000,

        ManageSessions = 0x10000,

        ManageSystem = 0x20000,

        ManageProjectStatuses = 0x40000,

        DownloadApplicationLogsAndConfig = 0x80000
    }
}
