/*
 * Runs ECRLIB purchases and a device check over its serial and Bluetooth links and asserts on what
 * comes back. Purchase sends one fixed purchase that differs only in receipt number and address.
 * Within lets each test wait for an asynchronous effect, such as socat creating its link or a
 * connection status changing, instead of sleeping for a fixed time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using dotNET_ECRLIB;
using Xunit;

namespace Tests
{
    // Serial through socat's pty link to the stand-in terminal, and Bluetooth through its stand-in.
    public class LinkTests
    {
        private readonly ECRLIB ecr = ECRLIB.GetInstance();

        private byte[] Purchase(string receiptNo, string address)
        {
            // Read only for its side effect, before the first request that needs the terminal.
            _ = Stand.Terminal;
            return ecr.StartAUCECRTran(Stand.A("PUR"), Stand.A("7"), Stand.A(receiptNo), Stand.A("300"), Stand.Z("E"), Stand.Z(""), Stand.Z(""), Stand.Z(""), Stand.Z(""), address, 1);
        }

        private static bool Within(int ms, Func<bool> condition)
        {
            // The condition is checked before the clock, so an already-true condition returns at
            // once. A false one is retried every 50 ms, so the wait can overrun ms by one sleep;
            // 5000 gives about 100 polls.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(50))
                if (watch.ElapsedMilliseconds > ms) return false;
            return true;
        }

        [Fact]
        public void SerialTransactionRunsThroughThePortAndAMissingPortGivesNoResponse()
        {
            _ = Stand.Terminal;
            // Removes any stale link, so the wait below only succeeds once this socat run has
            // created COM17.
            File.Delete("COM17");
            using Process socat = Process.Start("socat", "pty,link=COM17,rawer tcp:127.0.0.1:" + Comms.ECR_PORT);
            try
            {
                Assert.True(Within(5000, () => File.Exists("COM17")));
                // ECR number 7 and receipt 61 are expected back zero-padded to 3 and 10 digits.
                Assert.StartsWith("PUR;007;0000000061;000000000300;000;", Stand.Text(Purchase("61", "COM17")));
            }
            finally
            {
                // In finally, so socat is stopped even when an assertion fails.
                socat.Kill();
            }

            // With no COM99 link, the test expects an empty response rather than an exception.
            Assert.Equal(0, Stand.Text(Purchase("62", "COM99")).Length);
        }

        [Fact]
        public void BluetoothLinkCarriesTheDeviceCheckAndTransactionsAndItsStatusFollowsIt()
        {
            const string mac = "00:11:22:33:44:55";
            Environment.SetEnvironmentVariable("ECR_BT_PORT", Comms.ECR_PORT.ToString());
            _ = Stand.Terminal;

            ecr.BtConnect(mac);
            // The integer status is expected to change as soon as BtConnect returns, while the
            // boolean one is polled because it follows later.
            Assert.Equal(1, ecr.getBtConnStatus2());
            Assert.True(Within(2000, () => ecr.getBtConnStatus()));
            Assert.Equal("1234567890123456", Encoding.ASCII.GetString(ecr.checkDevice2(mac)));

            ecr.BtDisconnect();
            Assert.Equal(0, ecr.getBtConnStatus2());
            // After disconnecting, a purchase addressed by the MAC is still expected to get a
            // response.
            Assert.True(Within(6000, () => !ecr.getBtConnStatus()));

            Assert.StartsWith("PUR;007;0000000063;", Stand.Text(Purchase("63", mac)));
        }
    }
}
