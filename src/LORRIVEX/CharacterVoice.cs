/*
 * Drives a character's mouth from a voice line. PlayLine starts the clip on the AudioSource and
 * starts a coroutine that ends the line when playback stops. Each frame, LateUpdate reads the
 * line's phoneme at the current playback time and turns on the matching blendshape. Every
 * blendshape change goes through ApplyBlendshape, which first zeroes all shapes listed in
 * phonemeBlendshapes and then sets one shape to full weight, so at most one mapped mouth shape is
 * on at a time. Listeners are told about the current phoneme through onPhonemeChanged, but only
 * when it changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// With order 1000, Unity runs this component's messages after those of components that have a
    /// lower execution order.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class CharacterVoice : MonoBehaviour
    {
        /// <summary>
        /// The weight given to the one shape that ApplyBlendshape picks. Every other mapped mouth
        /// shape is set to 0.
        /// </summary>
        private const float FullBlendshapeWeight = 100.0f;

        // ------------------- Serialized Fields -------------------
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private SkinnedMeshRenderer smr;
        /// <summary>
        /// The shape held while no line plays. An empty name only zeroes the mapped mouth shapes.
        /// </summary>
        [SerializeField] private string defaultMouthBlendshape = string.Empty;
        /// <summary>
        /// If any of these shapes currently has a weight above 0, the default mouth is not applied
        /// and the mouth shapes are left as they are.
        /// </summary>
        [SerializeField] private List<string> defaultMouthFilterBlendshapes = new List<string>();
        /// <summary>
        /// Maps a phoneme string to a blendshape name. Every blendshape listed here is also in the
        /// set that is zeroed before each change.
        /// </summary>
        [SerializeField] private List<PhonemeBlendshape> phonemeBlendshapes = new List<PhonemeBlendshape>();

        // ------------------- Runtime State -------------------
        private string _currentPhoneme = string.Empty;
        private Coroutine _lineCoroutine;
        /// <summary>
        /// Non-null only while a line plays. PlayLineRoutine compares against it to tell whether
        /// its line was replaced.
        /// </summary>
        private AudioVoiceLine _activeLine;

        // ------------------- Properties -------------------
        public AudioVoiceLine ActiveLine => _activeLine;
        public string CurrentPhoneme => _currentPhoneme;

        // ------------------- Events -------------------
        public event Action<CharacterVoice, string> onPhonemeChanged;

        // ------------------- Unity Messages -------------------
        private void Awake()
        {
            EnsureAudioSource();
            // A serialized list can still be null, so both lists are made non-null before any loop
            // reads them.
            EnsurePhonemeBlendshapes();
        }

        private void OnValidate()
        {
            EnsurePhonemeBlendshapes();
        }

        private void OnDisable()
        {
            StopLine();
        }

        private void LateUpdate()
        {
            // While a line plays, the phoneme is recomputed from the clip position. For example,
            // if a line has "A" at 1.2 s, then at audioSource.time 1.2 the shape mapped to "A" is
            // applied; if "A" has no entry, all mouth shapes are zeroed.
            if (_activeLine != null && audioSource != null && audioSource.isPlaying)
            {
                SetCurrentPhoneme(_activeLine.GetPhonemeAtTime(audioSource.time));
                ApplyMouthBlendshape(_currentPhoneme);
            }
            else if (string.IsNullOrEmpty(_currentPhoneme))
            {
                ApplyDefaultMouthBlendshape();
            }
        }

        // ------------------- Public API -------------------
        public void PlayLine(AudioVoiceLine line)
        {
            // A null line passes volume 0, but the other overload returns right after StopLine in
            // that case.
            PlayLine(line, line == null ? 0.0f : line.volume);
        }

        public void SetDefaulMouthtBlendshape(string blendshapeName)
        {
            defaultMouthBlendshape = blendshapeName ?? string.Empty;
            // During a line, the new default is only stored. It is used once the line ends.
            if (_activeLine == null)
            {
                ApplyDefaultMouthBlendshape();
            }
        }

        public void PlayLine(AudioVoiceLine line, float volumeOverride)
        {
            // The current line is stopped first, so even a null or clip-less line leaves the voice
            // silent.
            StopLine();

            if (line == null || line.line == null)
                return;

            EnsureAudioSource();
            if (audioSource == null)
                return;

            _activeLine = line;
            SetCurrentPhoneme(string.Empty);

            audioSource.clip = line.line;
            audioSource.volume = Mathf.Clamp01(volumeOverride);

            // A pitchRandom of 0.2 gives a pitch anywhere from 0.8 to 1.2; a negative spread
            // counts as 0. Phoneme lookup uses the clip position, so lip sync follows the audio at
            // any pitch.
            float pitchSpread = Mathf.Max(0.0f, line.pitchRandom);
            audioSource.pitch = 1.0f + UnityEngine.Random.Range(-pitchSpread, pitchSpread);
            audioSource.loop = false;
            audioSource.Play();

            _lineCoroutine = StartCoroutine(PlayLineRoutine(line));
        }

        public void StopLine()
        {
            if (_lineCoroutine != null)
            {
                StopCoroutine(_lineCoroutine);
                _lineCoroutine = null;
            }

            // The default shape is written here only if a line was active, and directly, without
            // the filter check in ApplyDefaultMouthBlendshape.
            if (_activeLine != null)
            {
                ApplyBlendshape(defaultMouthBlendshape);
            }

            if (audioSource != null)
            {
                audioSource.Stop();
                audioSource.clip = null;
            }

            _activeLine = null;
            SetCurrentPhoneme(string.Empty);
        }

        public void PreviewLineAtTime(AudioVoiceLine line, float elapsedTime)
        {
            // Sets the phoneme and mouth for any time without touching the audio or _activeLine.
            SetCurrentPhoneme(line == null ? string.Empty : line.GetPhonemeAtTime(elapsedTime));
            ApplyMouthBlendshape(_currentPhoneme);
        }

        public void PreviewBlendshape(string blendshapeName)
        {
            ApplyBlendshape(blendshapeName);
        }

        // ------------------- Private Helpers -------------------
        private IEnumerator PlayLineRoutine(AudioVoiceLine line)
        {
            // Waits one frame at a time until the line is replaced, the source is gone, or
            // playback stops (a pause also counts as stopped).
            while (_activeLine == line && audioSource != null && audioSource.isPlaying)
                yield return null;

            // A newer PlayLine or StopLine has already changed _activeLine and handled cleanup, so
            // this routine leaves state alone.
            if (_activeLine != line)
                yield break;

            // Same cleanup as StopLine, except that the default mouth goes through the filter
            // check.
            _lineCoroutine = null;
            ApplyDefaultMouthBlendshape();
            if (audioSource != null)
            {
                audioSource.Stop();
                audioSource.clip = null;
            }
            _activeLine = null;
            SetCurrentPhoneme(string.Empty);
        }

        private void SetCurrentPhoneme(string phoneme)
        {
            if (phoneme == null)
                phoneme = string.Empty;

            // Null and empty count as the same value. Repeated values are ignored, so listeners
            // see each change once.
            if (_currentPhoneme == phoneme)
                return;

            _currentPhoneme = phoneme;
            onPhonemeChanged?.Invoke(this, phoneme);
        }

        private void ApplyMouthBlendshape(string phoneme)
        {
            ApplyBlendshape(FindBlendshapeName(phoneme));
        }

        private void ApplyDefaultMouthBlendshape()
        {
            if (IsDefaultMouthFiltered())
                return;

            ApplyBlendshape(defaultMouthBlendshape);
        }

        private bool IsDefaultMouthFiltered()
        {
            // Without a mesh nothing can be checked, so the default is not blocked.
            if (smr == null || smr.sharedMesh == null)
                return false;

            for (int i = 0; i < defaultMouthFilterBlendshapes.Count; i++)
            {
                string blendshapeName = defaultMouthFilterBlendshapes[i];
                if (string.IsNullOrEmpty(blendshapeName))
                    continue;

                int index = smr.sharedMesh.GetBlendShapeIndex(blendshapeName);
                if (index >= 0 && smr.GetBlendShapeWeight(index) > 0.0f)
                    return true;
            }

            return false;
        }

        private void ApplyBlendshape(string blendshapeName)
        {
            EnsurePhonemeBlendshapes();

            if (smr == null || smr.sharedMesh == null)
                return;

            // Indices go into a set so a shape mapped from several phonemes is zeroed once. Names
            // missing from the mesh are skipped.
            HashSet<int> mouthIndices = new HashSet<int>();
            for (int i = 0; i < phonemeBlendshapes.Count; i++)
            {
                PhonemeBlendshape entry = phonemeBlendshapes[i];
                if (entry != null)
                    AddBlendshapeIndex(mouthIndices, entry.blendshape);
            }

            foreach (int index in mouthIndices)
            {
                smr.SetBlendShapeWeight(index, 0.0f);
            }

            if (string.IsNullOrEmpty(blendshapeName))
                return;

            // The target shape need not be in the phoneme list. An unknown name leaves every mouth
            // shape at 0.
            int blendshapeIndex = smr.sharedMesh.GetBlendShapeIndex(blendshapeName);
            if (blendshapeIndex >= 0)
                smr.SetBlendShapeWeight(blendshapeIndex, FullBlendshapeWeight);
        }

        private string FindBlendshapeName(string character)
        {
            if (string.IsNullOrEmpty(character))
                return string.Empty;

            // Matching is exact and case-sensitive, and the first entry wins if a phoneme appears
            // twice. An unmatched phoneme returns an empty name, which zeroes the mouth.
            for (int i = 0; i < phonemeBlendshapes.Count; i++)
            {
                PhonemeBlendshape entry = phonemeBlendshapes[i];
                if (entry != null && entry.character == character)
                    return entry.blendshape;
            }

            return string.Empty;
        }

        private void AddBlendshapeIndex(HashSet<int> indices, string blendshapeName)
        {
            if (string.IsNullOrEmpty(blendshapeName) || smr == null || smr.sharedMesh == null)
                return;

            int index = smr.sharedMesh.GetBlendShapeIndex(blendshapeName);
            if (index >= 0)
                indices.Add(index);
        }

        private void EnsureAudioSource()
        {
            // Falls back to the AudioSource that RequireComponent puts on this GameObject.
            // playOnAwake is turned off so the source plays only through PlayLine.
            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();

            if (audioSource != null)
                audioSource.playOnAwake = false;
        }

        private void EnsurePhonemeBlendshapes()
        {
            if (defaultMouthFilterBlendshapes == null)
                defaultMouthFilterBlendshapes = new List<string>();

            if (phonemeBlendshapes == null)
                phonemeBlendshapes = new List<PhonemeBlendshape>();
        }
    }
}
