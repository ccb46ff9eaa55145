namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Status-only provider for the camera permission.
/// </summary>
public sealed class CameraCaptureSystemCapabilityProvider : MauiPermissionSystemCapabilityProvider
{
    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public CameraCaptureSystemCapabilityProvider()
        : base("camera.capture", "Camera capture", "Camera")
    {
    }
}

/// <summary>
/// Status-only provider for the photo library permission used by the picker.
/// </summary>
public sealed class PhotoLibraryPickSystemCapabilityProvider : MauiPermissionSystemCapabilityProvider
{
    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public PhotoLibraryPickSystemCapabilityProvider()
        : base("photoLibrary.pick", "Photo library picker", "Photos")
    {
    }
}

/// <summary>
/// Status-only provider for photo library read/write permission.
/// </summary>
public sealed class PhotoLibraryReadWriteSystemCapabilityProvider : MauiPermissionSystemCapabilityProvider
{
    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public PhotoLibraryReadWriteSystemCapabilityProvider()
        : base("photoLibrary.readWrite", "Photo library read/write", "Photos")
    {
    }
}
