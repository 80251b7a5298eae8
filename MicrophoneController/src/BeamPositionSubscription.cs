/*
 * Keeps one beam and peak subscription running over a UDP client that is already connected.
 * StartTask sends the subscription request and needs a confirmation reply before it starts the
 * 30-second ping timer and runs the receive loop on a background task. The loop turns each beam or
 * peak datagram into a timestamped TimedBeamWithPeak and waits for the processor to finish before
 * it reads the next datagram. Confirmations, ping replies and source detection replies are
 * skipped. Cancel, an error or a termination message from the device ends the loop, and only the
 * first two send a cancellation message and dispose the token source, which is shared with Cancel.
 */
using MicrophoneController.Model;
using MicrophoneController.NetworkAdapters;
using MicrophoneController.SscMessages;
using NLog;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MicrophoneController
{
    public class BeamPositionSubscription
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The caller connects this client and also disposes it; this class only sends and receives
        /// on it.
        /// </summary>
        private readonly IUdpClient _client;
        /// <summary>
        /// Created stopped, started only after a confirmed subscription, and disposed on
        /// termination, on cancellation and in Cancel; disposing a Timer again has no effect.
        /// </summary>
        private readonly Timer _pingTimer;
        /// <summary>
        /// Checked by the loop and passed to both WaitAsync and Task.Run, so one Cancel call stops
        /// a pending receive and a task that has not yet started.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        private const int PingTimerInterval = 30000; // 30 seconds

        /// <summary>
        /// Passed unchanged into the subscription request.
        /// </summary>
        private int MinInterval { get; }

        /// <summary>
        /// Encoding.Default is UTF-8 on the .NET versions that provide WaitAsync.
        /// </summary>
        private void Send(string packet)
        {
            var packetBytes = System.Text.Encoding.Default.GetBytes(packet);
            _client.Send(packetBytes, packetBytes.Length);
        }
        
        private string Receive()
        {
            var response = _client.Receive();
            return System.Text.Encoding.Default.GetString(response);
        }
        
        /// <summary>
        /// Static so it matches TimerCallback; the state is the instance given to the Timer in the
        /// constructor, and any other state makes the `as` cast null, so nothing is sent.
        /// </summary>
        private static void SendPingMessage(object? client)
        {
            var packet = SscMessageCreator.CreateSscPingMessage();
            (client as BeamPositionSubscription)?.Send(packet);
        }

        public BeamPositionSubscription(IUdpClient client, int minInterval )
        {
            _client = client;
            _tokenSource = new CancellationTokenSource();
            // Infinite due time and period keep the timer silent until SubscribeBeamPosition calls
            // Change.
            _pingTimer = new Timer(SendPingMessage, this, Timeout.Infinite, Timeout.Infinite);
            MinInterval = minInterval;
		}

        /// <summary>
        /// Blocks its thread until the subscription ends, which is why StartTask runs it with
        /// Task.Run. Because each processor call is waited on, a slow processor delays the next
        /// receive, and datagrams queue in the socket until then.
        /// </summary>
        public void BeamPositionSubscriptionHandler(IMicrophoneControllerClient.ProcessBeamPosition processor)
        {
            while (!_tokenSource.IsCancellationRequested)
            {
                // Declared outside the try so the error log can show the text that was received
                // before a failure.
                var ssc = "";
                try
                {
                    // Waits for the next datagram or for Cancel, whichever comes first, so a
                    // device that has gone quiet does not hold the loop.
                    var udpReceiveResult = _client.ReceiveAsync().WaitAsync(_tokenSource.Token).GetAwaiter().GetResult();
                    ssc = System.Text.Encoding.Default.GetString(udpReceiveResult.Buffer);
                    // Cancel may arrive while the datagram is being decoded; this check stops the
                    // datagram from being forwarded after that.
                    if (_tokenSource.IsCancellationRequested) break;
                    // Confirmation, ping and source detection replies carry no angle or peak data,
                    // so they are not forwarded.
                    if (SscMessageParser.IsBeamSubscriptionConfirmationResponse(ssc))
                    {
                        continue;
                    }

                    if (SscMessageParser.IsSscSubscriptionTerminationResponse<Beam>(ssc))
                    {
                        _logger.Info("subscription to beam position has been terminated");
                        _pingTimer.Dispose();
                        // Returning here, rather than breaking, skips the cancellation message
                        // that is sent after the loop.
                        return;
                    }

                    if (SscMessageParser.IsPingResponseMessage(ssc))
                    {
                        continue;
                    }

                    if (SscMessageParser.IsSscSourceDetectionResponseMessage(ssc))
                    {
                        continue;
                    }

                    // A datagram can match the beam check, the peak check, both or neither; if it
                    // matches neither, it is still forwarded with only the timestamp set.
                    var timedAngle = new TimedBeamWithPeak { TimeStamp = DateTime.Now };

                    if (SscMessageParser.IsBeamMessage(ssc))
                    {
                        var beam = SscMessageParser.ParseSscBeamResponse(ssc);
                        timedAngle.Azimuth = beam.Azimuth;
                        timedAngle.Elevation = beam.Elevation;
                    }

                    if (SscMessageParser.IsPeakMessage(ssc))
                    {
                        var peakResponse = SscMessageParser.ParseSscPeakResponse(ssc);
                        timedAngle.AudioPeak = peakResponse.Peak;
                    }

                    // Wait turns an exception from the processor into an AggregateException, which
                    // the general catch below handles, ending the subscription.
                    processor.Invoke(timedAngle).Wait();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // One unparsable message or processor failure ends the whole subscription, not
                    // only that message.
                    _logger.Error("Unknown SSC message: " + ssc + ", exception message: " + ex.Message);
                    break;
                }
            }
            SendBeamPositionSubscriptionCancellationMessage();
        }
        
        /// <summary>
        /// The timer is disposed first so that no ping follows the cancellation. The token source
        /// is disposed even when sending fails.
        /// </summary>
        private void SendBeamPositionSubscriptionCancellationMessage()
        {
            try
            {
                _pingTimer.Dispose();
                var packet = SscMessageCreator.CreateSscBeamAndPeakSubscriptionCancellationMessage();
                Send(packet);
                _logger.Info("cancelled subscription to beam position");
            }
            catch (Exception ex)
            {
                _logger.Error("Unknown error when trying to cancel subscription to beam position, exception message: " +
                              ex.Message);
            }

            _tokenSource.Dispose();
        }

        /// <summary>
        /// Runs on the caller's thread and blocks on one reply. A SocketException becomes a
        /// MicrophoneControllerException, and so does any reply that is not a confirmation; in both
        /// cases the ping timer never starts.
        /// </summary>
        private void SubscribeBeamPosition()
        {
            var packet = SscMessageCreator.CreateSscBeamAndPeakSubscriptionMessage(MinInterval);
            _logger.Info($"subscribed to beam position with min={MinInterval}");
            string response;
            try
            {
                Send(packet);
                
                var subscribeResponse = _client.Receive();
                response = System.Text.Encoding.Default.GetString(subscribeResponse);   
            }
            catch (SocketException)
            {
                throw new MicrophoneControllerException(
                    "No beam subscription message was received");
            }
            
            if (!SscMessageParser.IsBeamSubscriptionConfirmationResponse(response))
            {
                throw new MicrophoneControllerException(
                    "Message received was not beam subscription confirmation message");
            }

            // First ping 30 s after confirmation, then every 30 s.
            _pingTimer.Change(PingTimerInterval, PingTimerInterval);
        }

        /// <summary>
        /// A subscription failure throws from here before any task exists. If Cancel runs before
        /// the task starts, the task ends Canceled without running the handler.
        /// </summary>
        public Task StartTask(IMicrophoneControllerClient.ProcessBeamPosition processor)
        {
            SubscribeBeamPosition();
            return Task.Run(() =>
                {
                    BeamPositionSubscriptionHandler(processor);
                },
                _tokenSource.Token
            );
        }

        /// <summary>
        /// Also stops the ping, which a subscription cancelled before its loop started would
        /// otherwise keep sending.
        /// </summary>
        public void Cancel()
        {
            // Cancelling first ends a pending WaitAsync in the loop with
            // OperationCanceledException.
            _tokenSource.Cancel();
            _pingTimer.Dispose();
        }
    }
}
