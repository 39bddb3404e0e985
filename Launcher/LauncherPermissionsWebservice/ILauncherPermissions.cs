/*
 * The service contract of the launcher permissions service, which LauncherPermissionsClient in
 * Reference.cs implements and calls through its channel.
 */
namespace Launcher.LauncherPermissionsWebservice {
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="LauncherPermissionsWebservice.ILauncherPermissions")]
    public interface ILauncherPermissions {
        
        [System.ServiceModel.OperationContractAttribute()]
        Launcher.LauncherPermissionsWebservice.PermissionsList GetPermissions(string customerId);
        
        [System.ServiceModel.OperationContractAttribute()]
        bool IsBlackListed(string customerId);
    }
}
