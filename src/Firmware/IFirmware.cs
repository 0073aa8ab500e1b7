using System;
using Obtanix.DataAccess;
using Obtanix.DataAccess.Security;

namespace Obtanix.Firmware
{
    /// <summary>
    /// A firmware image, supplied by the caller. Load(loader) starts it: it calls loader.PrepareForLoading for its
    /// memory range and waits for PrepareFinished, then calls loader.Write for each block and waits for WriteFinished,
    /// and ends with loader.FinishLoad (or loader.SignalFailed when it cannot go on).
    /// </summary>
    public interface IFirmware
    {
        bool RequiresSoftBootLoading { get; }

        /// <summary>True when the image may be loaded into a device with this product id.</summary>
        bool IsCompatible(string productId);

        void Load(IFirmwareLoader loader);
        void PrepareFinished();
        void WriteFinished();
    }

    /// <summary>
    /// Loads a firmware into a device; the caller starts it, the firmware calls it back.
    /// </summary>
    public interface IFirmwareLoader : IDisposable
    {
        bool StartedLoading { get; }

        bool IsCompatible(IFirmware firmware);

        /// <summary>Reads the device's product id and asks the firmware whether it matches.</summary>
        void GetPlatformId(IFirmware firmware, INetwork network, ISession session, Action platformIdMatched, Action platformIdMismatched);

        /// <summary>Shuts the device down and starts firmware.Load; requestSecurityLogIn is called when the boot loader is locked.</summary>
        void StartLoading(Action<string> firmwareLoadingStateChange, Action<IProgrammingSecurityLoginOperationFactory> requestSecurityLogIn,
            Action<int> firmwareWrite, Action clearCachedDeviceNetworkId);

        /// <summary>Called by the caller once the boot loader login requested by StartLoading succeeded.</summary>
        void ContinueLoadAfterSecurityLogin();

        void PrepareForLoading(uint beginAddress, uint endAddress);
        void WriteSoftBoot(uint address, byte[] data, int byteCount);
        void StartSoftBoot();
        void Write(uint address, byte[] data, int byteCount);
        void FinishLoad();
        void SignalFailed(string failure);
    }
}
