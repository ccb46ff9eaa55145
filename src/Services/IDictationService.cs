/*
 * Declares the dictation contracts. A provider lists audio input devices. The service reports
 * support and listening state, dictates to a final string while passing partial text to an
 * optional async callback, and stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IDictationAudioInputDeviceProvider
    {
        Task<IReadOnlyList<DictationAudioInputDevice>> GetAudioInputDevicesAsync(
            CancellationToken cancellationToken = default);
    }

    public interface IDictationService
    {
        bool IsSupported { get; }

        bool IsListening { get; }

        /// <summary>
        /// options and onPartial default to null, so a caller can dictate without options or
        /// partial updates.
        /// </summary>
        Task<string> DictateAsync(
            DictationOptions options = null,
            Func<string, Task> onPartial = null,
            CancellationToken cancellationToken = default);

        Task StopAsync();
    }
}
