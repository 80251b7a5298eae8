/*
 * Parses the ASCII replies of a Shure controller. MessageSeparator first turns a received byte
 * buffer into a list of bracketed messages, and each other method searches that list. The
 * single-reply parsers take the first message that matches and throw ShureMessageException when
 * there is none. The sample parsers gather every match and return an empty list when nothing
 * matches. Numbers are read with int.Parse, so a malformed number throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MicrophoneController.model;

namespace MicrophoneController.ShureMessages
{
    #region header
    // -*- mode:csharp; coding:utf-8 -*-
    //
    // @file   ShureMessageParser.cs
    // 
    // @brief  Messages responses retrieved as ASCII string over TCP from Shure microphone controller
    //
    #endregion
    public class ShureMessageParser
    {
        /// <summary>
        /// The pattern matches a "&lt;", one or more characters that are not "&gt;", and then a
        /// "&gt;". Text outside the brackets is ignored, and a message cut off at the end of the
        /// buffer before its "&gt;" is dropped.
        /// </summary>
        private static readonly Regex _regex = new Regex("<[^>]+>");

        public static List<string> MessageSeparator(byte[] messageBuffer)
        {
            // An empty buffer returns an empty list and is never decoded.
            if (!messageBuffer.Any())
            {
                return new List<string>();
            }

            string message = Encoding.ASCII.GetString(messageBuffer);

            return _regex.Matches(message)
                .Select(m => m.Value)
                .ToList();
        }

        public static string ParseModelResponse(List<string> messageList)
        {
            var modelMessage = messageList.FirstOrDefault(m => m.Contains("< REP MODEL"));

            if (modelMessage == null)
            {
                throw new ShureMessageException("Could not find Model Response message");
            }

            // For example, "< REP MODEL {ABC} >" becomes "ABC} >" after the first split and "ABC"
            // after the second.
            return modelMessage
                .Split("< REP MODEL {", StringSplitOptions.RemoveEmptyEntries)[0]
                .Split("} >", StringSplitOptions.RemoveEmptyEntries)[0]
                .Trim();
        }

        public static int ParseTalkerPositionRateResponse(List<string> messageList)
        {
            var talkerPositionRateMessage = messageList.FirstOrDefault(m => m.Contains("< REP TALKER_POSITION_RATE"));

            if (talkerPositionRateMessage == null)
            {
                throw new ShureMessageException("Could not find Talker Position Rate Response message");
            }

            // For example, "< REP TALKER_POSITION_RATE 100 >" becomes "100 >", then "100", and
            // returns 100.
            return int.Parse(talkerPositionRateMessage
                .Split("< REP TALKER_POSITION_RATE ", StringSplitOptions.RemoveEmptyEntries)[0]
                .Split(" >", StringSplitOptions.RemoveEmptyEntries)[0]
                .Trim());
        }

        public static List<ShureTalkerPosition> ParseSampleTalkerPositions(List<string> messageList)
        {
            var positions = new List<ShureTalkerPosition>();

            var samples = messageList.Where(m => m.Contains("< SAMPLE TALKER_POSITION")).ToList();

            // The pattern matches six integers, each followed by whitespace, so one sample message
            // can yield several positions. For "1 2 -30 40 150 0 " the result is LobeId 1,
            // CoverageAreaId 2, X -30, Y 40 and Z 150. The sixth number must be present for the
            // pattern to match, but it is not read.
            Regex regex = new Regex(@"(-?\d+\s){6}");

            foreach (var sample in samples)
            {
                var matches = regex.Matches(sample);

                foreach (Match match in matches)
                {
                    var split = match.Value.Split(" ", StringSplitOptions.RemoveEmptyEntries);
                    var position = new ShureTalkerPosition()
                    {
                        LobeId = int.Parse(split[0]),
                        CoverageAreaId = int.Parse(split[1]),
                        X = int.Parse(split[2]),
                        Y = int.Parse(split[3]),
                        Z = int.Parse(split[4]),
                    };
                    positions.Add(position);
                }
            }

            return positions;
        }

        public static int ParseRmsRateResponse(List<string> messageList)
        {
            var rmsRateMessage = messageList.FirstOrDefault(m => m.Contains("< REP METER_RATE"));

            if (rmsRateMessage == null)
            {
                throw new ShureMessageException("Could not find Rms Rate Response message");
            }

            return int.Parse(rmsRateMessage
                .Split("< REP METER_RATE ", StringSplitOptions.RemoveEmptyEntries)[0]
                .Split(" >", StringSplitOptions.RemoveEmptyEntries)[0]
                .Trim());
        }
        
        public static List<int> ParseSampleRmsValues(List<string> messageList)
        {
            var rmsValues = new List<int>();
            
            foreach(var message in messageList) 
            { 
              // The pattern does not match "< SAMPLE TALKER_POSITION", because a digit must follow
              // the whitespace after SAMPLE. Group 1 repeats, so it holds only its last capture:
              // in "< SAMPLE 12 45 >" it holds " 45", which int.Parse accepts despite the leading
              // space.
              Regex re = new Regex(@"< SAMPLE(\s\d+)+"); 
              Match mt = re.Match(message); 
              
              if(mt.Length > 0) 
              { 
                // Each reading is shifted down by 60, so 45 becomes -15.
                int rmsValue = int.Parse(mt.Groups[1].Value) - 60;
                rmsValues.Add(rmsValue);
              } 
            }
            
            return rmsValues;
        }
    }
}
