/*
 * Declares the TTS service contract together with voice gender and speed values. It offers an
 * options-based SpeakAsync and overloads that take a language and an integer speed, sync and async
 * stop calls, voice listing and lookup, and per-language options.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public enum TtsVoiceGender
    {
        Unspecified,
        Male,
        Female,
        Neutral
    }

    /// <summary>
    /// Speeds are plain int constants rather than an enum, so the speed parameters accept any int.
    /// Normal is 0 and is the default in Speak and SpeakAsync.
    /// </summary>
    public static class TtsSpeed
    {
        public const int Normal = 0;
        public const int Slow = 1;
        public const int Fast = 2;
    }

    public interface ITtsService
    {
        Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string language = null);

        Task SpeakAsync(string text, TtsOptions options = null);

        Task StopAsync();

        bool IsSpeaking { get; }

        TtsVoiceGender PreferredGender { get; set; }

        /// <summary>
        /// language defaults to "en-US" in both this method and the matching SpeakAsync overload.
        /// </summary>
        void Speak(string text, string language = "en-US", int speed = TtsSpeed.Normal);

        Task SpeakAsync(string text, string language = "en-US", int speed = TtsSpeed.Normal);

        void StopSpeak();

        IEnumerable<TtsVoice> GetTtsVoices();

        /// <summary>
        /// This method takes either a language code or a locale. The gender defaults to Unspecified
        /// and strictRegion defaults to false.
        /// </summary>
        TtsVoice FindBestVoice(
            string langCodeOrLocale,
            TtsVoiceGender preferredGender = TtsVoiceGender.Unspecified,
            bool strictRegion = false);

        void SetOptions(IDictionary<string, TtsLangOptions> ttsOptionsMap);
    }
}
