/*
 * Tests the microphone clients over the device fakes and the message layers beneath them. The
 * TCP-side tests check both the readings handed to the subscriber and the exact command sequence
 * sent; the UDP-side test checks the address test. SscMessageTests pin the JSON messages and the
 * parser's accept/reject rules; ShureMessageTests pin text framing, sample parsing and the
 * conversion from talker coordinates to angles.
 */
using System.Collections.Concurrent;
using System.Text;
using MicrophoneController;
using MicrophoneController.Model;
using MicrophoneController.ShureMessages;
using MicrophoneController.SscMessages;
using Xunit;

namespace TrackingEngineTests
{
    public class MicrophoneClientTests
    {
        [Fact]
        public void ShureTalkerPositionsAndMeterLevelsReachTheSubscriber()
        {
            var device = new ShureDevice();
            var client = new ShureMicrophoneControllerClient(device, "127.0.0.1");
            var readings = new BlockingCollection<TimedBeamWithPeak>();

            // The address test sends the model query, which the fake answers with a model frame;
            // the Received check below shows it is the first command.
            Assert.True(client.TestIpAddress("127.0.0.1"));
            // Unsubscribing before any subscription sends nothing, which the Received check
            // confirms: no rate-0 commands come before the rate-200 ones.
            client.UnsubscribeFromBeamPositions();
            // The callback runs on the client's reading thread; the BlockingCollection hands each
            // reading back to the test thread.
            client.SubscribeToBeamPositions(beam => { readings.Add(beam); return Task.CompletedTask; });
            // One chunk with two frames, a talker position at x 0, y -1000, z -1200 and a meter
            // sample of 40, each becoming its own reading.
            device.Send("< SAMPLE TALKER_POSITION 1 1 0 -1000 -1200 0 >< SAMPLE 40 >");
            // The 5 s timeout makes a missing reading fail the test instead of hanging it.
            Assert.True(readings.TryTake(out var position, 5000));
            Assert.True(readings.TryTake(out var level, 5000));
            client.UnsubscribeFromBeamPositions();

            // A position reading carries no peak, and a level reading carries no azimuth; the
            // meter value 40 arrives as peak -20, so levels are 60 below the raw sample.
            Assert.Equal((90, (int?)null), (position.Azimuth, position.AudioPeak));
            Assert.Equal((null, -20), (level.Azimuth, level.AudioPeak));
            // Order matters: model query, then both rates started at 200, then both stopped at 0
            // by the last unsubscribe.
            Assert.Equal(new[]
            {
                "< GET MODEL >", "< SET TALKER_POSITION_RATE 200 >", "< SET METER_RATE 200 >",
                "< SET TALKER_POSITION_RATE 0 >", "< SET METER_RATE 0 >"
            }, device.Received);
        }

        [Fact]
        public async Task AShureSubscriptionEndsWhenTheMicrophoneClosesAndWhenItIsReplaced()
        {
            var closed = new ShureDevice();
            // Only an empty chunk is queued, so the handler has to return on that empty read; a
            // second Receive would block on the fake forever.
            closed.Send("");
            var subscription = new ShureTalkerPositionSubscription(_ => Task.CompletedTask, closed, 200);
            // WaitAsync fails the test if the handler is still running after five seconds.
            await Task.Run(subscription.TalkerPositionSubscriptionHandler).WaitAsync(TimeSpan.FromSeconds(5));

            var device = new ShureDevice();
            var client = new ShureMicrophoneControllerClient(device, "127.0.0.1");
            client.SubscribeToBeamPositions(_ => Task.CompletedTask);
            // Subscribing again first stops the running subscription (both rates set to 0) and
            // then starts a new one.
            client.SubscribeToBeamPositions(_ => Task.CompletedTask);
            Assert.Equal(new[]
            {
                "< SET TALKER_POSITION_RATE 200 >", "< SET METER_RATE 200 >", "< SET TALKER_POSITION_RATE 0 >", "< SET METER_RATE 0 >",
                "< SET TALKER_POSITION_RATE 200 >", "< SET METER_RATE 200 >"
            }, device.Received);
            // Stops the second subscription before the test ends.
            client.UnsubscribeFromBeamPositions();
        }

        [Fact]
        public void FenlanixAddressTestNeedsAnAddressAndABeamAnswer()
        {
            var device = new FenlanixDevice();
            var client = new FenlanixMicrophoneControllerClient(device, "127.0.0.1");

            // A blank address fails before anything is sent to the device.
            Assert.False(client.TestIpAddress(" "));
            Assert.Empty(device.Received);
            // A real address passes once the fake's beam answer comes back.
            Assert.True(client.TestIpAddress("127.0.0.1"));
            // Reads the fake's fixed beam reply.
            Assert.Equal(90, client.GetBeamPosition().Azimuth);
        }
    }

    public class SscMessageTests
    {
        /// <summary>
        /// Used twice below: it is what the creator must produce for 200 and also what the parser
        /// must accept as a subscription confirmation.
        /// </summary>
        private const string Subscription = "{\"osc\":{\"state\":{\"subscribe\":[{\"#\":{\"min\":200},\"m\":{\"in1\":{\"peak\":null},\"beam\":{\"elevation\":null,\"azimuth\":null}}}]}}}";

        [Fact]
        public void MessagesAreBuiltUnderTheirRootAddresses()
        {
            Assert.Equal(Subscription, SscMessageCreator.CreateSscBeamAndPeakSubscriptionMessage(200));
            // In a cancellation, the options object and the subscribed addresses are separate
            // array entries.
            Assert.Equal("{\"osc\":{\"state\":{\"subscribe\":[{\"#\":{\"cancel\":true}},{\"m\":{\"in1\":{\"peak\":null},\"beam\":{\"elevation\":null,\"azimuth\":null}}}]}}}",
                SscMessageCreator.CreateSscBeamAndPeakSubscriptionCancellationMessage());
            Assert.Equal("{\"osc\":{\"ping\":null}}", SscMessageCreator.CreateSscPingMessage());
            // A default Beam serializes both of its fields as null.
            Assert.Equal("{\"m\":{\"beam\":{\"elevation\":null,\"azimuth\":null}}}", SscMessageCreator.CreateSscMessage(new Beam()));
            Assert.Equal("{\"audio\":{\"priority\":{\"active\":[false]}}}", SscMessageCreator.CreateSscPriorityZoneActiveMessage(new SscPriorityActiveMessage(false)));
        }

        [Fact]
        public void SubscriptionConfirmationAndTermination()
        {
            // Only an echo that still has null values counts as a confirmation; one with a real
            // azimuth, or a bare beam reading, does not.
            Assert.True(SscMessageParser.IsBeamSubscriptionConfirmationResponse(Subscription));
            Assert.False(SscMessageParser.IsBeamSubscriptionConfirmationResponse(Subscription.Replace("\"azimuth\":null", "\"azimuth\":90")));
            Assert.False(SscMessageParser.IsBeamSubscriptionConfirmationResponse("{\"m\":{\"beam\":{\"azimuth\":90}}}"));

            // A termination is an error list holding code 310 and the text "subscription
            // terminates" under a beam field.
            const string termination = "{\"osc\":{\"state\":{\"error\":[201,{\"subscribe\":{\"beam\":{\"azimuth\":[310,{\"address\":\"/audio/beamsteering\",\"desc\":\"subscription terminates\"}]}}}]}}}";
            Assert.True(SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(termination));
            // Either beam field is accepted, but a different code, a different text or a non-error
            // message is rejected.
            Assert.True(SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(termination.Replace("azimuth", "elevation")));
            Assert.False(SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(termination.Replace("310", "311")));
            Assert.False(SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(termination.Replace("terminates", "ends")));
            Assert.False(SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(Subscription));
        }

        [Fact]
        public void ReadingsAndPingsAreToldApart()
        {
            // A ping reply must carry an empty array.
            Assert.True(SscMessageParser.IsPingResponseMessage("{\"osc\":{\"ping\":[]}}"));
            Assert.False(SscMessageParser.IsPingResponseMessage("{\"osc\":{\"ping\":[1]}}"));
            // A beam message needs at least one field, and a peak counts only under in1.
            Assert.True(SscMessageParser.IsBeamMessage("{\"m\":{\"beam\":{\"elevation\":20}}}"));
            Assert.False(SscMessageParser.IsBeamMessage("{\"m\":{\"beam\":{}}}"));
            Assert.True(SscMessageParser.IsPeakMessage("{\"m\":{\"in1\":{\"peak\":-30}}}"));
            Assert.False(SscMessageParser.IsPeakMessage("{\"m\":{\"in2\":{\"peak\":-30}}}"));
            Assert.Equal(-30, SscMessageParser.ParseSscPeakResponse("{\"m\":{\"in1\":{\"peak\":-30}}}").Peak);
            Assert.True(SscMessageParser.IsSscSourceDetectionResponseMessage("{\"audio\":{\"source_detection\":{\"threshold\":\"quiet_room\"}}}"));
            // A beam response under the wrong root throws instead of returning an empty beam.
            Assert.Throws<SscMessageException>(() => SscMessageParser.ParseSscBeamResponse("{\"osc\":{\"beam\":{}}}"));
        }

        [Fact]
        public void PriorityRepliesMustCarryOneZoneOneFlagAndOneWeight()
        {
            // The constructor takes the azimuth pair first, but the wire puts the last two
            // arguments first: 200, 230, 10, 25 becomes [10,25,200,230].
            var request = SscMessageCreator.CreateSscPriorityZoneMessage(new SscPriorityZoneMessage(200, 230, 10, 25),
                new SscPriorityActiveMessage(true), new SscPriorityWeightsMessage(2.3m));
            Assert.Equal("{\"audio\":{\"priority\":{\"zones\":[[10,25,200,230]],\"active\":[true],\"weights\":[2.3]}}}", request);
            // The message the creator produces must parse without throwing.
            SscMessageParser.ParseSscPriorityZoneMessage(request);

            // The parser demands exactly four numbers per zone, one weight, one active flag and
            // the priority root.
            Assert.Throws<SscMessageException>(() => SscMessageParser.ParseSscPriorityZoneMessage(request.Replace("[[10,25,200,230]]", "[[10,25,200]]")));
            Assert.Throws<SscMessageException>(() => SscMessageParser.ParseSscPriorityZoneMessage(request.Replace("[2.3]", "[2.3,1]")));
            Assert.Throws<SscMessageException>(() => SscMessageParser.ParseSscPriorityZoneActiveMessage("{\"audio\":{\"priority\":{\"active\":[true,false]}}}"));
            Assert.Throws<SscMessageException>(() => SscMessageParser.ParseSscPriorityZoneActiveMessage("{\"audio\":{\"zones\":{}}}"));
        }
    }

    public class ShureMessageTests
    {
        /// <summary>
        /// Splits raw ASCII bytes into frames with the real separator.
        /// </summary>
        private static List<string> Frames(string text) => ShureMessageParser.MessageSeparator(Encoding.ASCII.GetBytes(text));

        [Fact]
        public void FramesModelPositionsAndLevels()
        {
            // Text between frames is dropped and a trailing unfinished frame is discarded.
            Assert.Equal(new[] { "< REP MODEL {MXA920} >", "< SAMPLE 45 >" }, Frames("< REP MODEL {MXA920} >junk< SAMPLE 45 >< SAMPLE 4"));
            Assert.Equal("MXA920", ShureMessageParser.ParseModelResponse(Frames("< REP MODEL {MXA920} >")));
            // A frame that is not a model reply throws instead of yielding a name.
            Assert.Throws<ShureMessageException>(() => ShureMessageParser.ParseModelResponse(Frames("< REP METER_RATE 200 >")));

            // Each position takes six numbers: lobe, coverage area, X, Y, Z and one more that is
            // not kept.
            var positions = ShureMessageParser.ParseSampleTalkerPositions(Frames("< SAMPLE TALKER_POSITION 1 2 -10 20 -30 0 3 4 5 6 7 0 >< SAMPLE 45 >"));
            Assert.Equal(new[] { (1, 2, -10, 20, -30), (3, 4, 5, 6, 7) }, positions.Select(p => (p.LobeId, p.CoverageAreaId, p.X, p.Y, p.Z)));
            // Talker frames are skipped, and the sample 45 becomes -15, the same 60 offset as in
            // the client test.
            Assert.Equal(new[] { -15 }, ShureMessageParser.ParseSampleRmsValues(Frames("< SAMPLE TALKER_POSITION 1 2 -10 20 -30 0 >< SAMPLE 45 >")));
        }

        [Fact]
        public void TalkerPositionsBecomeClockwiseAzimuthsAndElevations()
        {
            (int?, int?) Convert(int x, int y, int z)
            {
                var beam = CoordinatesConverter.ConvertShureTalkerPositionToTimedBeam(new MicrophoneController.model.ShureTalkerPosition { X = x, Y = y, Z = z });
                return (beam.Azimuth, beam.Elevation);
            }

            // Azimuth runs clockwise from +X, so -Y gives 90 and +Y gives 270; elevation is the
            // angle from +Z, so z equal to x gives 45, z 0 gives 90 and negative z gives 135.
            Assert.Equal((0, 45), Convert(100, 0, 100));
            Assert.Equal((90, 90), Convert(0, -100, 0));
            Assert.Equal((180, 135), Convert(-100, 0, -100));
            Assert.Equal((270, 90), Convert(0, 100, 0));
        }
    }
}
