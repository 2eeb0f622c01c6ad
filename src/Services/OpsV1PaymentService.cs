/*
 * Sends sale, refund, reversal and authorization requests to a payment server over gRPC, and
 * checks whether a pin pad answers a ping. Each call opens its own channel to address:port, makes
 * one blocking request and shuts the channel down, so calls share no connection state. Failures
 * are not thrown to the caller. They come back on the response object with HasErrors set and the
 * exception message appended to Errors.
 */
using System;
using System.Net.NetworkInformation;
using Grpc.Core;

namespace Director.Services
{
    public class OpsV1PaymentService : IOnsitePaymentService
    {
        public OPS.AuthorizationResponse MakeSaleRequest(string serverAddress, string serverPort,
            OPS.SaleRequest saleRequest, ref string errorString)
        {
            // A fresh response is created first so the catch block has an object to mark when the
            // channel or the call throws before a reply arrives.
            OPS.AuthorizationResponse response = new OPS.AuthorizationResponse();
            Channel channel = null;
            try
            {
                channel = new Channel(String.Format("{0}:{1}", serverAddress, serverPort), 
                    ChannelCredentials.Insecure);
                var client = new OPS.GlobalPaymentSolution.GlobalPaymentSolutionClient(channel);
                // On success the server's reply replaces the placeholder, and any errors it
                // reports pass through unchanged.
                response = client.MakeSaleRequest(saleRequest);
            }
            catch (Exception ex)
            {
                response.HasErrors = true; 
                // Only the exception message is kept; the exception type and stack trace are
                // dropped.
                response.Errors += ex.Message;
            }
            finally
            {
                // Shutdown is waited on synchronously in finally, so the channel closes whether or
                // not the call failed. The null check covers a failure while building the channel.
                channel?.ShutdownAsync().Wait();
            }
            return response;
        }
 
        /// <summary>
        /// Same open, call, record-error and shut-down sequence as MakeSaleRequest, with refund
        /// types.
        /// </summary>
        public OPS.RefundResponse MakeRefundRequest(string serverAddress, string serverPort,
            OPS.RefundRequest refundRequest, ref string errorString)
        {
            OPS.RefundResponse response = new OPS.RefundResponse();
            Channel channel = null;
            try
            {
                channel = new Channel(String.Format("{0}:{1}", serverAddress, serverPort),
                    ChannelCredentials.Insecure);
                var client = new OPS.GlobalPaymentSolution.GlobalPaymentSolutionClient(channel);
                response = client.MakeRefundRequest(refundRequest);
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                response.Errors += ex.Message;
            }
            finally
            {
                channel?.ShutdownAsync().Wait();
            }
            return response;
        }
        
        /// <summary>
        /// Same sequence again, for reversals.
        /// </summary>
        public OPS.ReversalResponse MakeReversalRequest(string serverAddress, string serverPort,
            OPS.ReversalRequest reversalRequest, ref string errorString)
        {
            OPS.ReversalResponse response = new OPS.ReversalResponse();
            Channel channel = null;
            try
            {
                channel = new Channel(String.Format("{0}:{1}", serverAddress, serverPort), 
                    ChannelCredentials.Insecure);
                var client = new OPS.GlobalPaymentSolution.GlobalPaymentSolutionClient(channel);
                response = client.MakeReversalRequest(reversalRequest);
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                response.Errors += ex.Message;
            }
            finally
            {
                channel?.ShutdownAsync().Wait();
            }
            return response;
        }
        
        /// <summary>
        /// Same sequence again, for authorizations.
        /// </summary>
        public OPS.AuthorizationResponse MakeAuthorizationRequest(string serverAddress, string serverPort,
            OPS.AuthorizationRequest authRequest, ref string errorString)
        {
            OPS.AuthorizationResponse response = new OPS.AuthorizationResponse();
            Channel channel = null;
            try
            {
                channel = new Channel(String.Format("{0}:{1}", serverAddress, serverPort), 
                    ChannelCredentials.Insecure);
                var client = new OPS.GlobalPaymentSolution.GlobalPaymentSolutionClient(channel);
                response = client.MakeAuthorizationRequest(authRequest);
            }
            catch(Exception ex)
            {
                response.HasErrors = true;
                response.Errors += ex.Message;
            }
            finally
            {
                channel?.ShutdownAsync().Wait();
            }
            return response;
        }

        public bool IsPinPadAvailable(string pinPadIp)
        {
            // Send blocks for up to 1000 ms. Any status other than Success, including a timeout,
            // reports the pin pad as unavailable, while an address that cannot be used makes Send
            // throw to the caller.
            using (Ping ping = new Ping())
                return ping.Send(pinPadIp, 1000).Status == IPStatus.Success;
        }

        // V1 has no diagnostic status-message channel — callers cope with empty.
        public string[] GetAndClearStatusMessages()
        {
            // A new empty array is returned on every call, never null.
            return new string[0];
        }
    }
}
