/*
 * Controls a microphone over TCP port 2202, using helper classes to create and parse its messages.
 * TestIpAddress asks for the model name and accepts only one model, and single beam reads are
 * unsupported. Subscribing connects a new TCP client and hands it to
 * ShureTalkerPositionSubscription, which owns that client from then on. The subscription sets both
 * report rates and starts a background task that passes rounded talker angles and peak-only RMS
 * records to the processor one at a time. Unsubscribing sets both rates to zero, closes the
 * connection to unblock the task, waits for it and disposes the task and the client.
 */
using System;
using System.Net.Sockets;
using CameraAudioTrackingDtos;
using MicrophoneController.model;
using MicrophoneController.Model;
using MicrophoneController.NetworkAdapters;
using MicrophoneController.ShureMessages;
using MicrophoneController.SscMessages;
using Microsoft.Extensions.Configuration;
using NLog;

namespace MicrophoneController
{
    public class ShureMicrophoneControllerClient : IShureMicrophoneControllerClient
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private const int Port = 2202;

        private readonly ITcpClientFactory _tcpClientFactory;
        /// <summary>
        /// Replaced on each subscribe and kept after unsubscribing, so Dispose calls Unsubscribe
        /// again, which then only disposes.
        /// </summary>
        private ShureTalkerPositionSubscription? _talkerPositionSubscription;

        /// <summary>
        /// Sent as both the talker position rate and the RMS rate.
        /// </summary>
        public int MinInterval { get; set; } = 200;

        public ShureMicrophoneControllerClient(ITcpClientFactory tcpClientFactory, string ipAddress)
        {
            _tcpClientFactory = tcpClientFactory;
            IpAddress = ipAddress;
        }

        public ShureMicrophoneControllerClient(ITcpClientFactory tcpClientFactory, IConfiguration config)
            : this(tcpClientFactory, config["MicrophoneIpAddress"])
        {
        }

        public void Dispose()
        {
            _talkerPositionSubscription?.Dispose();
        }
        public string? IpAddress { get; set; }

        /// <summary>
        /// Uses its own short-lived client and the given address rather than IpAddress; it returns
        /// true only when the model name contains the expected model string.
        /// </summary>
        public bool TestIpAddress(string? ipAddress)
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                return false;
            }
            try
            {
                using var tcpClient = _tcpClientFactory.CreateTcpClient();
                tcpClient.Connect(ipAddress, Port);
                var modelCommand = ShureMessageCreator.CreateGetModelMessage();
                tcpClient.Send(modelCommand, modelCommand.Length);
                var response = tcpClient.Receive();
                var receivedMessages = ShureMessageParser.MessageSeparator(response);
                var modelName = ShureMessageParser.ParseModelResponse(receivedMessages);
                if (modelName.Contains("MXA920"))
                {
                    return true;
                }
                _logger.Warn("Unknown Microphone model at " + ipAddress + ": " + modelName);
                return false;
            }
            catch (Exception e)
            {
                _logger.Warn("Exception when connecting to microphone at " + ipAddress + ": " + e.Message);
                return false;
            }
        }

        public Beam GetBeamPosition()
        {
            // Positions from this client are only available through a subscription.
            throw new NotSupportedException("Reading a single beam position is not supported by this microphone");
        }

        /// <summary>
        /// An earlier subscription is ended first. The connection is made before the try, so a
        /// connect failure throws to the caller. A failure to subscribe is only logged and the
        /// connection is closed.
        /// </summary>
        public void SubscribeToBeamPositions(IMicrophoneControllerClient.ProcessBeamPosition processor)
        {
            _talkerPositionSubscription?.Unsubscribe();
            var tcpClient = _tcpClientFactory.CreateTcpClient();
            tcpClient.Connect(IpAddress, Port);
            try
            {
                // The constructor does no network work. Subscribe sends the rate messages, and its
                // failures, including the already-running check, land in the catch.
                _talkerPositionSubscription = new ShureTalkerPositionSubscription(processor, tcpClient, MinInterval);
                _talkerPositionSubscription.Subscribe();
            }
            catch (Exception)
            {
                _logger.Warn("Shure Talker Position Subscription already exists");
                tcpClient.Close();
                tcpClient.Dispose();
            }
        }

        /// <summary>
        /// Does nothing if no subscription was ever created.
        /// </summary>
        public void UnsubscribeFromBeamPositions()
        {   
            _talkerPositionSubscription?.Unsubscribe();
        }
    }

    /// <summary>
    /// Sets the talker position and RMS report rates on the device, then reads the reports on a
    /// background task until cancelled or the connection fails or is closed.
    /// </summary>
    public class ShureTalkerPositionSubscription : IDisposable
    {
        private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Invoked for each record and waited on, so the records reach it one at a time in receive
        /// order.
        /// </summary>
        private readonly IMicrophoneControllerClient.ProcessBeamPosition _processor;
        private readonly ITcpClient _tcpClient;
        private readonly int _interval;
        /// <summary>
        /// Not passed to Receive, so cancelling alone does not end a pending read; closing the
        /// client in Unsubscribe does that.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _tokenSource;
        private System.Threading.Tasks.Task? _subscriptionTask;

        public ShureTalkerPositionSubscription(IMicrophoneControllerClient.ProcessBeamPosition processor, ITcpClient tcpClient, int interval)
        {
            _processor = processor;
            _tcpClient = tcpClient;
            _interval = interval;
            _tokenSource = new System.Threading.CancellationTokenSource();
        }

        /// <summary>
        /// Both rate messages are sent before the running check, so a call made while the task runs
        /// re-sends the rates and then throws.
        /// </summary>
        public void Subscribe()
        {
            var setTalkerPositionRateMessage = ShureMessageCreator.CreateSetTalkerPositionRateMessage(_interval);
            _tcpClient.Send(setTalkerPositionRateMessage);
            var setRmsRateMessage = ShureMessageCreator.CreateSetRmsRateMessage(_interval);
            _tcpClient.Send(setRmsRateMessage);
            if (_subscriptionTask is {
                    Status: not (System.Threading.Tasks.TaskStatus.RanToCompletion or 
                    System.Threading.Tasks.TaskStatus.Canceled or 
                    System.Threading.Tasks.TaskStatus.Faulted) })
            {
                throw new Exception("A ShureTalkerPositionSubscription is already running");
            }
            // No token is passed, so the task always starts and ends only when its loop exits.
            _subscriptionTask = new System.Threading.Tasks.Task(TalkerPositionSubscriptionHandler);
            _subscriptionTask.Start();
        }

        /// <summary>
        /// When no task is running, only disposal happens and no stop messages are sent.
        /// </summary>
        public void Unsubscribe()
        { 
            if (_subscriptionTask is not {
                    Status: not (System.Threading.Tasks.TaskStatus.RanToCompletion or 
                    System.Threading.Tasks.TaskStatus.Canceled or 
                    System.Threading.Tasks.TaskStatus.Faulted) })
            {
                _subscriptionTask?.Dispose();
                _tcpClient?.Dispose();
                return;
            }

            // Cancelling before Close lets the handler tell the resulting ConnectionAborted apart
            // from a real error and log it at Info.
            _tokenSource.Cancel();
            try
            {
                // Zero is sent for both rates to end the reports; a send failure is only logged so
                // that shutdown goes on.
                var stopTalkerPositionRateMessage = ShureMessageCreator.CreateSetTalkerPositionRateMessage(0);
                _tcpClient.Send(stopTalkerPositionRateMessage);
                var stopRmsRateMessage = ShureMessageCreator.CreateSetRmsRateMessage(0);
                _tcpClient.Send(stopRmsRateMessage);
            }
            catch (Exception e)
            {
                _logger.Warn("Exception during unsubscribe: "+e.Message);
            }

            // Close unblocks the handler's pending Receive; without it, Wait would block until the
            // device sent more data.
            _tcpClient.Close();
            _subscriptionTask.Wait();
            _subscriptionTask?.Dispose();
            _tcpClient?.Dispose();
        }

        /// <summary>
        /// One Receive can hold several messages, which are split apart first. All talker positions
        /// from a read are delivered before its RMS values, whatever their order inside the read.
        /// </summary>
        public void TalkerPositionSubscriptionHandler()
        {
            _logger.Info("Subscription has started");
            while (!_tokenSource.IsCancellationRequested)
            {
                try
                {
                    var concatenatedMessages = _tcpClient.Receive();
                    // No bytes means the microphone closed the connection.
                    if (concatenatedMessages.Length == 0)
                    {
                        break;
                    }
                    var separateMessages = ShureMessageParser.MessageSeparator(concatenatedMessages);
                    var talkerPositions = ShureMessageParser.ParseSampleTalkerPositions(separateMessages);
                    foreach (var talkerPosition in talkerPositions)
                    {
                        var timedBeamWithPeak = CoordinatesConverter.ConvertShureTalkerPositionToTimedBeam(talkerPosition);
                        // Set here because the converter leaves TimeStamp unset.
                        timedBeamWithPeak.TimeStamp = DateTime.Now;
                        _logger.Info($"Received Beam - Azimuth: {timedBeamWithPeak.Azimuth} Elevation: {timedBeamWithPeak.Elevation}");
                        _processor.Invoke(timedBeamWithPeak).Wait();
                    }
                    var rmsValues = ShureMessageParser.ParseSampleRmsValues(separateMessages);
                    foreach (var rmsValue in rmsValues)
                    {
                        // An RMS record carries only the level and time, with no angles.
                        var timedBeamWithPeak = new TimedBeamWithPeak
                        {
                            AudioPeak = rmsValue,
                            TimeStamp = DateTime.Now
                        };
                        _processor.Invoke(timedBeamWithPeak).Wait();
                    }
                }
                catch (SocketException e)
                {
                    // ConnectionAborted after cancellation is the expected end caused by Close in
                    // Unsubscribe. Every socket error ends the loop, but only that case is logged
                    // as Info.
                    if (e.SocketErrorCode == SocketError.ConnectionAborted && _tokenSource.IsCancellationRequested)
                    {
                        _logger.Info("Talker position subscription ending - connection to microphone closed");
                    }
                    else
                    {
                        _logger.Error("TCP client socket exception. Message: " + e.Message);
                    }
                    break;
                }
                catch (Exception e)
                {
                    // This catch also receives processor failures wrapped by Wait, which end the
                    // subscription.
                    _logger.Error("Unexpected exception in TalkerPositionSubscriptionHandler. Message: " + e.Message);
                    break;
                }
            }
            _logger.Info("Subscription has ended");
        }
        public void Dispose()
        {
            Unsubscribe();
        }
    }
}
