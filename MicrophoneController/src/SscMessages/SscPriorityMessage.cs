/*
 * Defines the priority messages. Each class's RootAddress gives the JSON key that SscMessageParser
 * reads. The parser looks up "priority" under the SscAudioMessage key, and "zones", "active" and
 * "weights" under "priority", so renaming an attribute moves the key the parser expects.
 */
namespace MicrophoneController.SscMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   SscPriorityMessage.cs
    //
    // @brief  Fenlanix SSC Audio Priority messages
    //
    #endregion

    [RootAddress("priority")]
    public class SscPriorityMessage : SscAudioMessage
    {
        public SscPriorityMessage() : base()
        {
        }
    }

    /// <summary>
    /// SscMessageParser expects this key to hold a single array of exactly four integers.
    /// </summary>
    [RootAddress("zones")]
    public class SscPriorityZoneMessage : SscPriorityMessage
    {
        public int ElevationMin { get; set; }
        public int ElevationMax { get; set; }
        public int AzimuthMin { get; set; }
        public int AzimuthMax { get; set; }
        

        /// <summary>
        /// The constructor takes azimuth before elevation, which differs from the order in which
        /// the properties are declared.
        /// </summary>
        public SscPriorityZoneMessage(int azimuthMin, int azimuthMax, int elevationMin, int elevationMax) 
            : base()
        {
            AzimuthMin = azimuthMin;
            AzimuthMax = azimuthMax;
            ElevationMin = elevationMin;
            ElevationMax = elevationMax;
        }
    }
    
    /// <summary>
    /// SscMessageParser expects this key to hold an array with exactly one bool.
    /// </summary>
    [RootAddress("active")]
    public class SscPriorityActiveMessage : SscPriorityMessage
    {
        public bool Active { get; set; }
        
        public SscPriorityActiveMessage(bool active)
            : base()
        {
            Active = active;
        }
    }
    
    /// <summary>
    /// SscMessageParser expects this key to hold an array with exactly one decimal.
    /// </summary>
    [RootAddress("weights")]
    public class SscPriorityWeightsMessage : SscPriorityMessage
    {
        public decimal Weights { get; set; }
        
        public SscPriorityWeightsMessage(decimal weights)
            : base()
        {
            Weights = weights;
        }
    }
}
