/*
 * Wraps the platform speech synthesizer behind ITtsService, keeping one synthesizer, one
 * pending-playback completion source and a lazily loaded voice list for the life of the instance.
 * Each speak call first stops any playback still pending, builds an utterance from explicit
 * options or from per-language settings, and hands it to the synthesizer. The async variants then
 * wait on the completion source, which the synthesizer delegate completes on finish and the stop
 * methods cancel. Voice lookups go through the cached list, either filtered by language or ranked
 * by FindBestVoice.
 */
using AVFoundation;
using Foundation;
using XPlatformAdapters;

namespace BrinoRex.Core.Services
{
    public class MauiTtsService : ITtsService
    {
        public bool IsSpeaking => _synth?.Speaking ?? false;

        public TtsVoiceGender PreferredGender { get; set; } = TtsVoiceGender.Unspecified;

        AVSpeechSynthesizer _synth;
        /// <summary>
        /// Represents the current playback: created per utterance, completed with true by the
        /// delegate on finish, faulted if the enqueue throws, and cancelled and cleared by the stop
        /// methods. A non-null value is what makes the next speak call stop first.
        /// </summary>
        TaskCompletionSource<bool> _playingTcs;
        /// <summary>
        /// Loaded on first use by any voice method and only assigned while null, so voices
        /// installed later are not seen by this instance.
        /// </summary>
        List<TtsVoice> _cachedVoices;
        private readonly TtsOptionMap _ttsOptionsMap = new TtsOptionMap();

        public MauiTtsService()
        {
            _synth = InitSynthesizer();
        }

        public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string? language = null)
        {
            if (_cachedVoices == null)
            {
                _cachedVoices = LoadVoices();
            }
            // Completes synchronously. With no language the cached list instance itself is
            // returned; otherwise a new list holds the voices whose first parsed code equals the
            // argument's first parsed code, compared ignoring case.
            return Task.FromResult<IReadOnlyList<TtsVoice>>(
                language == null
                    ? _cachedVoices
                    : _cachedVoices.Where(v => string.Equals(
                        TtsVoiceUtil.ParseLangCode(v.Language).Item1,
                        TtsVoiceUtil.ParseLangCode(language).Item1,
                        StringComparison.OrdinalIgnoreCase)).ToList());
        }

        public async Task SpeakAsync(string text, TtsOptions? options = null)
        {
            if(_playingTcs != null)
            {
                await StopAsync();
            }

            // The check comes after the stop, so empty text silences current speech and returns
            // without creating a completion source.
            if(string.IsNullOrEmpty(text))
                return;   
            
            _playingTcs = new TaskCompletionSource<bool>();

            options ??= new TtsOptions();

            AVSpeechSynthesisVoice? voice = null;
            if (!string.IsNullOrEmpty(options.VoiceId))
            {
                // With no VoiceId, Voice stays null and the utterance uses the system default
                // voice.
                voice = AVSpeechSynthesisVoice.FromIdentifier(options.VoiceId);
            }
            
            // options.Rate scales the default rate: 1.0 keeps it, 0.5 halves it, and a product
            // outside the platform range is clamped to the nearest bound. Pitch below is passed
            // through unclamped.
            var rate = AVSpeechUtterance.DefaultSpeechRate * (float)options.Rate;
            rate = Math.Clamp(rate, AVSpeechUtterance.MinimumSpeechRate, AVSpeechUtterance.MaximumSpeechRate);

            var u = new AVSpeechUtterance(text)
            {
                Rate =  rate,
                Voice = voice,
                Volume = 1f,
                PitchMultiplier = (float)options.Pitch
            };

            try
            {
                _synth?.SpeakUtterance(u);
            }
            catch (Exception ex)
            {
                // A synchronous failure faults the completion source, so the await below rethrows
                // it to this caller.
                _playingTcs?.TrySetException(ex);
            }

            // A completion-source task is never in the Created state, so this passes whenever
            // _playingTcs is non-null. The wait ends normally on finish, returns quietly when a
            // stop call cancels it, and rethrows any stored exception.
            if(_playingTcs?.Task != null && _playingTcs.Task.Status >= TaskStatus.WaitingForActivation)
            {
                try
                {
                    await _playingTcs.Task;
                }
                catch(TaskCanceledException)
                {
                }
            }
        }

        public Task StopAsync()
        {
            // Cancelling before clearing the field lets a caller awaiting the old task see the
            // cancellation; TrySetCanceled does nothing if that task already finished.
            _playingTcs?.TrySetCanceled();
            _playingTcs = null;
            if(_synth?.Speaking == true)
            {
                _synth.StopSpeaking(AVSpeechBoundary.Immediate);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forwards only the finish callback; a stopped utterance is resolved by the stop methods
        /// cancelling the completion source instead.
        /// </summary>
        class SynthDelegate : AVSpeechSynthesizerDelegate
        {
            public Action DidFinish;

            public override void DidFinishSpeechUtterance(AVSpeechSynthesizer synthesizer, AVSpeechUtterance utterance)
            {
                DidFinish?.Invoke();
            }
        }

        /// <summary>
        /// Queues the utterance and returns without waiting; the async overload awaits the
        /// completion source created here.
        /// </summary>
        public void Speak(string text, string language = "en-US", int speed = TtsSpeed.Normal)
        {
            if(_playingTcs != null)
            {
                StopSpeak();
            }

            if (string.IsNullOrEmpty(text))
                return;

            _playingTcs = new TaskCompletionSource<bool>();

            //lazy Loading voices
            if( _cachedVoices == null )
            {
                _cachedVoices = LoadVoices();
            }

            // Falls back to "en" when no base code can be parsed from the language.
            var langCode = TtsVoiceUtil.ParseLangCode(language).Item1 ?? "en";

            var options = _ttsOptionsMap.GetTtsOptions(langCode);

            // A VoiceId configured for the language wins if it is in the cached list; otherwise a
            // voice is ranked, with the configured gender taking precedence over PreferredGender.
            var voice = _cachedVoices.FirstOrDefault(x => x.Id == options.VoiceId)
                ?? FindBestVoice(langCode, options.Gender ?? PreferredGender);

            if (voice == null)
            {
                // Nothing is spoken, but completing the source lets an awaiting caller return at
                // once.
                _playingTcs.SetResult(true);
                return;
            }

            var av = AVSpeechSynthesisVoice.FromIdentifier(voice.Id)!;

            // Example: a RateFactor of 0.2 gives 1.2 times the default; Slow halves that to 0.6
            // times, and Fast raises it to 1.44 times. The final clamp also bounds Normal.
            // PitchFactor works the same way, so -0.1 gives a multiplier of 0.9.
            float rate = AVSpeechUtterance.DefaultSpeechRate * (float)(1.0 + options.RateFactor);
            if (speed == TtsSpeed.Slow)
                rate = Math.Max(AVSpeechUtterance.MinimumSpeechRate, rate * 0.5f);
            else if (speed == TtsSpeed.Fast)
                rate = Math.Min(AVSpeechUtterance.MaximumSpeechRate, rate * 1.2f);

            rate = Math.Clamp(rate, AVSpeechUtterance.MinimumSpeechRate, AVSpeechUtterance.MaximumSpeechRate);

            var u = new AVSpeechUtterance(text)
            {
                Rate = rate,
                Voice = av,
                Volume = 1.0f,
                PitchMultiplier = (float)(1.0 + options.PitchFactor)
            };

            try
            {
                _synth?.SpeakUtterance(u);
            }
            catch(Exception ex)
            {
                _playingTcs?.TrySetException(ex);
            }
        }

        /// <summary>
        /// Awaits the completion source that Speak leaves behind; empty text leaves none, so the
        /// method returns immediately.
        /// </summary>
        public async Task SpeakAsync(string text, string language = "en-US", int speed = TtsSpeed.Normal)
        {
            if (_playingTcs != null)
            {
                StopSpeak();
            }

            Speak(text, language, speed);

            if (_playingTcs?.Task != null && 
                _playingTcs.Task.Status >= TaskStatus.WaitingForActivation)
            {
                try
                {
                    await _playingTcs.Task;
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        public void StopSpeak()
        {
            _playingTcs?.TrySetCanceled();
            _playingTcs = null;
            if (_synth?.Speaking == true)
            {
                _synth.StopSpeaking(AVSpeechBoundary.Immediate);
            }
        }

        public IEnumerable<TtsVoice> GetTtsVoices()
        {
            //lazy Loading voices
            if (_cachedVoices == null)
            {
                _cachedVoices = LoadVoices();
            }
            return _cachedVoices;
        }

        /// <summary>
        /// Each filter narrows the candidates only if it keeps at least one voice, so a preference
        /// never empties the list. Example: ids x.synthesis.a, y.compact.b and z.enhanced.c lose
        /// the first, then only the enhanced one remains. Matching is a case-sensitive Contains on
        /// the identifier. Otherwise the first candidate, in the order given by
        /// TtsVoiceUtil.FindBestVoices, is returned.
        /// </summary>
        public TtsVoice? FindBestVoice(string? langCodeOrLocale,
            TtsVoiceGender preferredGender = TtsVoiceGender.Unspecified,
            bool strictRegion = false)
        {
            //lazy Loading voices
            if (_cachedVoices == null)
            {
                _cachedVoices = LoadVoices();
            }
            if (_cachedVoices.Count == 0)
            {
                return null;
            }

            //General voice candidates list matches speaking language
            var candidates = TtsVoiceUtil.FindBestVoices(_cachedVoices,
                langCodeOrLocale ?? "en-US",
                preferredGender,
                strictRegion);

            if (candidates.Count == 0)
            {
                return null; // No voices match the requested language.
            }

            // 1) Prefer non-synthesis
            var filteredByEditor = candidates
                .Where(t => !t.Id.Contains(".synthesis."))
                .ToList();

            if (filteredByEditor.Count > 0)
            {
                candidates = filteredByEditor;
            }


            // 2) Prefer enhanced if any
            var filteredByQuality = candidates
                 .Where(t => t.Id.Contains(".enhanced.") || t.Id.Contains(".premium."))
                 .ToList();
            if (filteredByQuality.Count > 0)
            {
                candidates = filteredByQuality;
            }

            // 3) Without a gender preference, prefer the native Samantha voice
            if (preferredGender == TtsVoiceGender.Unspecified)
            {
                var sam = candidates.FirstOrDefault(x => x.Id.Contains(".Samantha"));
                if (sam != null)
                {
                    return sam;
                }
            }

            return candidates[0];
        }

        /// <summary>
        /// Speak looks up these per-language options on every call, so changes apply from the next
        /// utterance.
        /// </summary>
        public void SetOptions(IDictionary<string, TtsLangOptions> ttsOptionsMap)
        {
            _ttsOptionsMap.SetTtsOptionsMap(ttsOptionsMap);
        }

        List<TtsVoice> LoadVoices()
        {
            var list = new List<TtsVoice>();
            var voices = AVSpeechSynthesisVoice.GetSpeechVoices();

            foreach (var v in voices)
            {
                var id = v.Identifier as string;
                // Voices without an identifier are skipped, since voices are later resolved by id
                // with FromIdentifier.
                if (string.IsNullOrEmpty(id)) continue;
                var gender = ParseVoiceGender(v.Gender);
                list.Add(new TtsVoice(id, v.Name, v.Language, gender));
            }
            return list;
        }

        AVSpeechSynthesizer InitSynthesizer()
        {
            return new AVSpeechSynthesizer
            {
                Delegate = new SynthDelegate
                {
                    DidFinish = () =>{                    
                        // The lambda reads the field when the callback fires, so it completes
                        // whichever playback is current. TrySetResult ignores a source that is
                        // already cancelled or faulted.
                        _playingTcs?.TrySetResult(true);
                    }
                }
            };
        }

        static TtsVoiceGender ParseVoiceGender(AVSpeechSynthesisVoiceGender gender)
        {
            return gender switch
            {
                AVSpeechSynthesisVoiceGender.Male => TtsVoiceGender.Male,
                AVSpeechSynthesisVoiceGender.Female => TtsVoiceGender.Female,
                _ => TtsVoiceGender.Unspecified
            };
        }

    }
}
