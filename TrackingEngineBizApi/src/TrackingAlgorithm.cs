/*
 * Picks the camera preset to aim at from timestamped microphone beam positions by matching each
 * beam's azimuth to preset zones. LoadPresetZoneMappings must leave IsReady true before
 * ShouldMoveCameraToCurrentPreset is called. Every mapped beam is appended to a shared time
 * window, and CalculateMainPreset weighs that window to decide whether to switch. A switch needs
 * one preset to dominate the window, though the priority preset can win with a smaller share.
 */
using CameraAudioTrackingDtos;
using MicrophoneController.Model;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using TrackingEngineBizApi.Model;

namespace TrackingEngineBizApi
{
    public class TrackingAlgorithm : ITrackingAlgorithm
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stored as a TimeSpan so it can be compared directly with sample timestamp differences;
        /// CameraMoveDelay exposes it in milliseconds.
        /// </summary>
        private TimeSpan _cameraMoveDelay = TimeSpan.Zero;
        private List<PresetZoneMapping> _presetZoneMappings;
        /// <summary>
        /// Samples in arrival order, appended by MapBeamPositionToPreset and pruned to the last
        /// CameraMoveDelay by ShouldMoveCameraToCurrentPreset; cleared on every load.
        /// </summary>
        private readonly List<PresetInfo> _presetInfosInTimedWindow = new List<PresetInfo>();

        /// <summary>
        /// -1 means no preset chosen yet, so the next beam sets it straight away.
        /// </summary>
        public virtual int CurrentPreset { get; set; } = -1;

        private int _priorityPreset { get; set; } = -1;

        // sliding window time cannot be less than this limit
        private const int MinWindowSize = 200;

        public int CameraMoveDelay
        {
            get => (int)_cameraMoveDelay.TotalMilliseconds;
            set => _cameraMoveDelay = TimeSpan.FromMilliseconds(value);
        }

        public int MainPresetThreshold { get; set; }

        public bool IsReady { get; private set; }

        public int PriorityPresetThreshold { get; set; }

        public int PriorityPreset => _priorityPreset;

        public void LoadPresetZoneMappings(List<PresetZoneMapping> presetZoneMappings)
        {
            _presetInfosInTimedWindow.Clear();

            _presetZoneMappings = presetZoneMappings;
            // A list holding only the mapping with Id 1 counts as inadequate.
            if (_presetZoneMappings == null || _presetZoneMappings.Count == 0 ||
                (_presetZoneMappings.Count == 1 && _presetZoneMappings[0].Id == 1))
            {
                _logger.Warn("Inadequate camera preset to microphone zone mappings");
                IsReady = false;
                return;
            }

            // Mappings with Id 1 are left out of this check, so at least one other mapping must
            // have both boundaries set and in-range azimuth data.
            if (CountValidPresetZoneMappings(_presetZoneMappings.Where(p => p.Id > 1).ToList()) == 0)
            {
                _logger.Warn("Inadequate valid camera preset to microphone zone mappings");
                IsReady = false;
                return;
            }

            if (_presetZoneMappings.Count(p => p.IsPriorityPreset) > 1)
            {
                _logger.Warn("Multiple Priority Preset found in preset zone mappings - only one Priority Preset is allowed");
                IsReady = false;
                return;
            }

            // A reload without a priority preset clears the one an earlier list named.
            _priorityPreset = -1;
            if (_presetZoneMappings.Exists(p => p.IsPriorityPreset))
            {
                _priorityPreset = _presetZoneMappings.Single(p => p.IsPriorityPreset).Id;
            }

            IsReady = true;
        }

        private int CountValidPresetZoneMappings(List<PresetZoneMapping> presetZoneMappings)
        {
            // valid in here means mapping has both azimuth boundaries set and all azimuth data within 0 to 360
            return presetZoneMappings.Count(p => p.MinAzimuthBoundary != -1 && p.MaxAzimuthBoundary != -1 &&
                                                 !p.AzimuthData.Exists(azimuth => azimuth < 0 || azimuth > 360));
        }

        /// <summary>
        /// MapBeamPositionToPreset is called before the try block, so a beam with no timestamp or
        /// no matching zone throws without a log line and leaves CurrentPreset unchanged.
        /// </summary>
        public virtual bool ShouldMoveCameraToCurrentPreset(TimedBeam currentPosition)
        {
            if (!IsReady)
            {
                throw new TrackingEngineException("Tracking algorithm is not ready");
            }

            var result = false;
            var newPresetByType = MapBeamPositionToPreset(currentPosition);
            try
            {
                // The first beam picks a preset at once; its sample stays in the window and counts
                // towards later decisions.
                if (CurrentPreset == -1)
                {
                    CurrentPreset = newPresetByType;
                    _logger.Trace($"Initialized to preset {newPresetByType} from position: {currentPosition.TimeStamp}, azimuth={currentPosition.Azimuth}, elevation={currentPosition.Elevation}");
                    result = true;
                    return result;
                }

                // If user sets window size less than 200 milliseconds this means the window is disabled
                // and no samples are kept in it
                if (CameraMoveDelay < MinWindowSize)
                {
                    _presetInfosInTimedWindow.Clear();
                    if (newPresetByType != CurrentPreset)
                    {
                        CurrentPreset = newPresetByType;
                        result = true;
                        return result;
                    }
                    else
                    {
                        result = false;
                        return result;
                    }
                }

                // Ages are measured from the current beam's timestamp rather than the clock; the
                // current sample has age zero, so the window is never empty when
                // CalculateMainPreset runs.
                _presetInfosInTimedWindow.RemoveAll(r => currentPosition.TimeStamp - r.TimeStamp > _cameraMoveDelay);
                var mainPreset = CalculateMainPreset();
                if (mainPreset != -1 && mainPreset != CurrentPreset)
                {
                    CurrentPreset = mainPreset;
                    result = true;
                    _logger.Trace($"ShouldMoveToNewPreset: preset is changed to {mainPreset}");
                }

                return result;
            }
            finally
            {
                if (result)
                {
                    _logger.Trace($"New position: {currentPosition.TimeStamp},  azimuth={currentPosition.Azimuth}, elevation={currentPosition.Elevation}, beam is in preset {newPresetByType}, camera move to preset {CurrentPreset}");
                }
                else
                {
                    _logger.Trace($"New position: {currentPosition.TimeStamp},  azimuth={currentPosition.Azimuth}, elevation={currentPosition.Elevation}, beam is in preset {newPresetByType}, preset remains {CurrentPreset}");
                }
            }
        }

        /// <summary>
        /// Returns -1 when the window is too short or no preset holds enough of it, which tells the
        /// caller to keep the current preset.
        /// </summary>
        private int CalculateMainPreset()
        {
            var timespan = _presetInfosInTimedWindow[^1].TimeStamp - _presetInfosInTimedWindow[0].TimeStamp;
            int totalMs = (int)timespan.TotalMilliseconds;
            // The window must cover at least MainPresetThreshold percent of the delay, e.g. a 1000
            // ms delay and threshold 60 require 600 ms between oldest and newest sample.
            if (timespan < _cameraMoveDelay*MainPresetThreshold/100)
            {
                return -1;
            } 

            var t = DateTime.Now;
            var presetDurationMap = new Dictionary<int, int>();
            // Walking back from the newest sample, each sample's preset is credited with the time
            // until the next sample; the newest gets no time. Samples at 0 ms (preset 2), 200, 900
            // and 1000 ms (preset 3) give preset 2 200 ms and preset 3 800 ms.
            for (int i = _presetInfosInTimedWindow.Count - 1; i >= 0; --i)
            {
                if (i == _presetInfosInTimedWindow.Count - 1)
                {
                    t = _presetInfosInTimedWindow[i].TimeStamp;
                    continue;
                }

                var diff = (t - _presetInfosInTimedWindow[i].TimeStamp);
                int ms = (int)diff.TotalMilliseconds;
                if (presetDurationMap.ContainsKey(_presetInfosInTimedWindow[i].Preset))
                {
                    presetDurationMap[_presetInfosInTimedWindow[i].Preset] += ms;
                }
                else
                {
                    presetDurationMap.Add(_presetInfosInTimedWindow[i].Preset, ms);
                }

                t = _presetInfosInTimedWindow[i].TimeStamp;
            }

            // Empty only when the window holds a single sample.
            if (!presetDurationMap.Any())
            {
                return -1;
            }

            // Checked before the main choice, so the priority preset wins with a smaller share: in
            // the example above, with PriorityPresetThreshold 20 and preset 2 as priority, 200 of
            // 1000 ms is 20 percent and preset 2 is returned.
            if (presetDurationMap.ContainsKey(_priorityPreset) && (double)presetDurationMap[_priorityPreset] / totalMs * 100 >= PriorityPresetThreshold)
            {
                return _priorityPreset;
            }

            int maxMs = presetDurationMap.Values.Max();
            // On a tie the first entry the dictionary enumerates is taken.
            var max = presetDurationMap.FirstOrDefault(x => x.Value == maxMs);
            // Integer arithmetic: with 1000 ms and threshold 60 the leader needs 600 ms, which
            // preset 3's 800 ms meets.
            if (max.Value < totalMs * MainPresetThreshold / 100)
            {
                return -1;
            }

            return max.Key;
        }

        /// <summary>
        /// Appends the beam to the window as a side effect, so calling it outside
        /// ShouldMoveCameraToCurrentPreset still affects the next decision.
        /// </summary>
        public int MapBeamPositionToPreset(TimedBeam currentPosition)
        {
            if (!currentPosition.TimeStamp.HasValue)
            {
                throw new TrackingEngineException("Beam needs to have timestamp");
            }

            // Every loaded mapping is tested here, including the Id 1 mapping and ones that failed
            // the validity count.
            var matches = _presetZoneMappings.Where(m => IsWithinBoundary(m.MinAzimuthBoundary, m.MaxAzimuthBoundary, currentPosition.Azimuth)).ToList();
            if (matches.Count == 0)
            {
                throw new TrackingEngineException("position does not belong in any preset");
            }

            PresetZoneMapping match;
            if (matches.Count == 1)
            {
                match = matches[0];
            }
            else
            {
                // Overlapping zones resolve to the one whose centre is nearest; OrderBy is stable,
                // so equal distances keep list order.
                match = matches.OrderBy(m => DistanceToZoneCentre(m.MinAzimuthBoundary, m.MaxAzimuthBoundary, currentPosition.Azimuth.GetValueOrDefault())).First();
            }

            _presetInfosInTimedWindow.Add(new PresetInfo(currentPosition.TimeStamp.Value, match.Id));
            return match.Id;
        }

        private int DistanceToZoneCentre(int minAzimuthBoundary, int maxAzimuthBoundary, int azimuth)
        {
            int centre;
            if (maxAzimuthBoundary >= minAzimuthBoundary)
            {
                centre = (maxAzimuthBoundary + minAzimuthBoundary) / 2;
            }
            else
            {
                // For a zone that wraps through north the centre is taken across 0, e.g. (310, 60)
                // gives (60 + 360 + 310) / 2 % 360 = 5.
                centre = ((maxAzimuthBoundary + 360 + minAzimuthBoundary) / 2) % 360;
            }

            int diff1 = Math.Abs(azimuth - centre);
            // The distance the other way round the circle; azimuth 350 and centre 5 give 345
            // directly but 15 this way, and the smaller is returned.
            int diff2 = Math.Abs(Math.Min(azimuth, centre) + 360 - Math.Max(azimuth, centre));

            return Math.Min(diff1, diff2);
        }

        private bool IsWithinBoundary(int minBoundary, int maxBoundary, int? azimuth)
        {
            if (azimuth == null)
            {
                throw new TrackingEngineException("Azimuth cannot be null");
            }

            if (azimuth < 0 || azimuth > 360)
            {
                throw new TrackingEngineException("Azimuth value is not valid, must be within 0 to 360");
            }

            // Both boundaries are inclusive.
            if (minBoundary <= maxBoundary)
            {
                return azimuth >= minBoundary && azimuth <= maxBoundary;
            }

            // example: (310, 60) with true north as reference
            return azimuth >= minBoundary || azimuth <= maxBoundary;
        }
    }
}
