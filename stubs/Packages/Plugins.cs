// Stand-ins for Plugin.Permissions and Plugin.StoreReview (not served). Permissions: the device keeps
// a status per permission and answers a request with DeviceAnswer, which a test or typed command
// may set. StoreReview: records what it was asked and tells the platform what it would show.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Camera,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Disabled,
        Granted,
        Restricted,
        Unknown
    }
}

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
        protected BasePermission(Permission permission)
        {
            Permission = permission;
        }

        public Permission Permission { get; }
    }

    public class CameraPermission : BasePermission
    {
        public CameraPermission() : base(Permission.Camera) { }
    }

    public class StoragePermission : BasePermission
    {
        public StoragePermission() : base(Permission.Storage) { }
    }

    public class Permissions
    {
        private readonly Dictionary<Permission, PermissionStatus> statuses = new Dictionary<Permission, PermissionStatus>();

        /// <summary>What the user answers when the system asks for a permission.</summary>
        public PermissionStatus DeviceAnswer { get; set; } = PermissionStatus.Granted;

        /// <summary>Whether the system wants the app to explain a permission before asking.</summary>
        public bool ShowRationale { get; set; }

        /// <summary>The permissions the system asked the user for, oldest first.</summary>
        public List<Permission> Requested { get; } = new List<Permission>();

        public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new()
        {
            var permission = new T().Permission;
            return Task.FromResult(statuses.TryGetValue(permission, out var status) ? status : PermissionStatus.Denied);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(ShowRationale);
        }

        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
        {
            var permission = new T().Permission;
            Requested.Add(permission);
            statuses[permission] = DeviceAnswer;
            return Task.FromResult(DeviceAnswer);
        }
    }

    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }
}

namespace Plugin.StoreReview
{
    public class StoreReview
    {
        public int ReviewsRequested { get; private set; }
        public List<string> StorePagesOpened { get; } = new List<string>();

        /// <summary>What the store shows: the review prompt or its review page.</summary>
        public event Action<string> Opening;

        public void RequestReview()
        {
            ReviewsRequested++;
            Opening?.Invoke("a review is requested");
        }

        public void OpenStoreReviewPage(string appId)
        {
            StorePagesOpened.Add(appId);
            Opening?.Invoke("the store's review page opens for " + appId);
        }
    }

    public static class CrossStoreReview
    {
        public static StoreReview Current { get; } = new StoreReview();
    }
}
