/*
 * Contract for the logic that picks camera presets for the engine. It holds preset-zone mappings
 * and tuning thresholds, maps a timed beam to a preset, and decides whether the camera should
 * move. Start refuses to run until IsReady is true.
 */
using MicrophoneController.Model;
using System.Collections.Generic;
using CameraAudioTrackingDtos;

namespace TrackingEngineBizApi
{
    public interface ITrackingAlgorithm
    {
        int CurrentPreset { get; set; }
        int CameraMoveDelay { get; set; }
        int MainPresetThreshold { get; set; }
        bool IsReady { get; }
        int PriorityPresetThreshold { get; set; }

        int PriorityPreset { get; }
        void LoadPresetZoneMappings(List<PresetZoneMapping> presetZoneMappings);
        bool ShouldMoveCameraToCurrentPreset(TimedBeam currentPosition);
        int MapBeamPositionToPreset(TimedBeam currentPosition);
    }
}
