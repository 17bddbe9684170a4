// Stands in for Plugin.Permissions (CrossPermissions and its Abstractions). The stand-in phone grants
// every permission, so a check or a request answers Granted and no rationale is needed.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Calendar,
        Camera,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }
}

namespace Plugin.Permissions
{
    public class CrossPermissions
    {
        public static CrossPermissions Current { get; } = new CrossPermissions();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(PermissionStatus.Granted);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(false);
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            return Task.FromResult(permissions.Distinct().ToDictionary(permission => permission, permission => PermissionStatus.Granted));
        }
    }
}
