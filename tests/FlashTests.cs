/*
 * Drives UDS.FlashHexFile end to end against a VirtualEcu that a background task answers from a
 * scripted function. Each test starts from a freshly created trial licence and a four-record Intel
 * HEX file in a temp path. ServeEcu collects every request the tool sends until a second passes
 * with none, so a test awaits it only after FlashHexFile has returned. The cases cover the full
 * block sequence, a pending-then-negative exchange, input errors that send nothing, and an expired
 * trial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UDS_FLASHER.Tests
{
    /// <summary>
    /// UDS.FlashHexFile from a fresh trial, with the ECU on the XL stand-in's virtual bus.
    /// </summary>
    public class FlashTests : IDisposable
    {
        /// <summary>
        /// Intel HEX: the extended linear address 0x0800 puts the data at 0x08000000, with eight
        /// bytes at offset 0 and two at 0x0A, so the image spans 0x08000000 to 0x0800000B, 12 bytes
        /// with a gap at offsets 8 and 9.
        /// </summary>
        private const string HexFile =
            ":020000040800F2\n" +
            ":080000000102030405060708D4\n" +
            ":02000A000A0BDF\n" +
            ":00000001FF\n";

        private readonly VirtualEcu ecu = new VirtualEcu();
        private readonly string hexPath = Path.GetTempFileName();

        public FlashTests()
        {
            // With the licence file deleted, CheckLicense starts a new trial, so FlashHexFile is
            // not refused access.
            File.Delete(CommonUtils.LicenseFilePath);
            CommonUtils.CheckLicense();
            File.WriteAllText(hexPath, HexFile);
        }

        public void Dispose()
        {
            ecu.Dispose();
            File.Delete(hexPath);
        }

        /// <summary>
        /// Answers each request with the answers given for it, 50 ms apart, until no request
        /// comes for a second; returns the requests.
        /// </summary>
        private Task<List<List<byte>>> ServeEcu(Func<List<byte>, byte[][]> answers)
        {
            return Task.Run(() =>
            {
                List<List<byte>> requests = new List<List<byte>>();
                List<byte> request;
                // ReceiveRequest returns null after 1000 ms without a frame, which is the only way
                // the loop ends, so the task finishes about a second after the last request.
                while ((request = ecu.ReceiveRequest(1000)) != null)
                {
                    requests.Add(request);
                    foreach (byte[] answer in answers(request))
                    {
                        ecu.Respond(answer);
                        Thread.Sleep(50);
                    }
                }
                return requests;
            });
        }

        /// <summary>
        /// Scripted positive answers: 0x31 is echoed, 0x34 advertises a maximum block length of
        /// 0x000A, 0x36 echoes the block counter from request[1], and anything else, including the
        /// 0x37 exit, gets 0x77.
        /// </summary>
        private static byte[][] Positive(List<byte> request)
        {
            switch (request[0])
            {
                case 0x31: return new[] { new byte[] { 0x71, 0x01, 0xFF, 0x00 } };
                case 0x34: return new[] { new byte[] { 0x74, 0x20, 0x00, 0x0A } };
                case 0x36: return new[] { new byte[] { 0x76, request[1] } };
                default: return new[] { new byte[] { 0x77 } };
            }
        }

        [Fact]
        public async Task HexFileIsFlashedInBlocks()
        {
            Task<List<List<byte>>> ecuTask = ServeEcu(Positive);

            Assert.Equal(TestServerReturn.SUCCESS, UDS.FlashHexFile(hexPath));
            Assert.Equal(UDS_Resp_En_t.UDS_OPERATION_COMP_E, UDS.UDS_Resp_En);
            List<List<byte>> requests = await ecuTask;
            // The routine gets the same address and length as the download: 0x44 means four bytes
            // each, giving address 0x08000000 and length 0x0C.
            Assert.Equal(new byte[] { 0x31, 0x01, 0xFF, 0x00, 0x44, 0x08, 0, 0, 0, 0, 0, 0, 0x0C }, requests[0]);
            Assert.Equal(new byte[] { 0x34, 0x00, 0x44, 0x08, 0, 0, 0, 0, 0, 0, 0x0C }, requests[1]);
            // Blocks of 10 bytes, counting service ID and counter, fit the 0x000A limit: block 1
            // carries offsets 0 to 7, and block 2 fills unwritten offsets 8 and 9 with 0xFF before
            // 0x0A and 0x0B.
            Assert.Equal(new byte[] { 0x36, 0x01, 1, 2, 3, 4, 5, 6, 7, 8 }, requests[2]);
            Assert.Equal(new byte[] { 0x36, 0x02, 0xFF, 0xFF, 0x0A, 0x0B }, requests[3]);
            Assert.Equal(new byte[] { 0x37 }, requests[4]);
        }

        [Fact]
        public async Task NegativeResponseFailsAndPendingWaits()
        {
            // 0x31 first gets a 0x78 pending reply and then its positive answer, which the flow
            // must wait through; the first transfer block is refused with 0x7F 0x36 0x73.
            Task<List<List<byte>>> ecuTask = ServeEcu(request =>
                request[0] == 0x31 ? new[] { new byte[] { 0x7F, 0x31, 0x78 }, Positive(request)[0] } :
                request[0] == 0x36 ? new[] { new byte[] { 0x7F, 0x36, 0x73 } } : Positive(request));

            Assert.Equal(TestServerReturn.FAIL_INVALIDRESPONSE, UDS.FlashHexFile(hexPath));
            Assert.Equal(UDS_Resp_En_t.UDS_OPERATION_FAIL, UDS.UDS_Resp_En);
            // Flashing stops at the refused block, so no second block and no 0x37 is sent.
            Assert.Equal(new byte[] { 0x31, 0x34, 0x36 }, (await ecuTask).Select(request => request[0]));
        }

        [Fact]
        public void BadOrMissingFileSendsNothing()
        {
            // Changing D4 to D5 breaks only the checksum of the eight-byte data record, the one
            // place D4 occurs.
            File.WriteAllText(hexPath, HexFile.Replace("D4", "D5"));
            Assert.Equal(TestServerReturn.FAIL_INVALIDINPUT, UDS.FlashHexFile(hexPath));
            Assert.Equal(TestServerReturn.FAIL_FILENOTFOUND, UDS.FlashHexFile(hexPath + ".missing"));
            // Neither call put a frame on the bus within 300 ms.
            Assert.Null(ecu.Receive(300));
        }

        [Fact]
        public void ExpiredTrialIsDenied()
        {
            // First run TRIAL_DAYS + 1 days ago and last run today is the expired case of
            // TrialStateFollowsTheDates; it overwrites the fresh trial the constructor made.
            LicenseTests.WriteTrial(-(CommonUtils.TRIAL_DAYS + 1), 0);
            CommonUtils.CheckLicense();

            Assert.Equal(TestServerReturn.FAIL_ACCESSDENIED, UDS.FlashHexFile(hexPath));
            Assert.Null(ecu.Receive(300));
        }
    }
}
