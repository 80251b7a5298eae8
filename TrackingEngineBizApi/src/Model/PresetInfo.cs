/*
 * Immutable pairing of a camera preset number with the time it was recorded.
 */
using System;

namespace TrackingEngineBizApi.Model;

internal class PresetInfo
{
    internal DateTime TimeStamp { get; }
    internal int Preset { get; }

    internal PresetInfo(DateTime timeStamp, int preset)
    {
        TimeStamp = timeStamp;
        Preset = preset;
    }
}
