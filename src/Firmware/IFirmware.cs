using System;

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
        void PrepareForLoading(uint beginAddress, uint endAddress);
        void WriteSoftBoot(uint address, byte[] data, int byteCount);
        void StartSoftBoot();
        void Write(uint address, byte[] data, int byteCount);
        void FinishLoad();
        void SignalFailed(string failure);
    }
}
