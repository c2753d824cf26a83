/*
 * Feeds processresponse single answers and checks the state it sets: a positive answer is copied
 * to ResponseBuff, a 0x7F negative answer stores its third byte in NRC_u8, and 0x78 means pending
 * rather than failure.
 */
using Xunit;

namespace UDS_FLASHER.Tests
{
    public class ResponseTests
    {
        [Theory]
        [InlineData(new byte[] { 0x74, 0x20, 0x00, 0x0A }, UDS_Resp_En_t.UDS_PROCEED_E)]
        [InlineData(new byte[] { 0x7F, 0x36, 0x73 }, UDS_Resp_En_t.UDS_OPERATION_FAIL)]
        [InlineData(new byte[] { 0x7F, 0x31, 0x78 }, UDS_Resp_En_t.UDS_RESPONSE_PENDING_E)]
        public void ProcessResponseSetsTheState(byte[] response, UDS_Resp_En_t expected)
        {
            // Starting from idle shows that the state came from this call.
            UDS.UDS_Resp_En = UDS_Resp_En_t.UDS_IDLE_E;
            UDS.processresponse(response, (ushort)response.Length);

            Assert.Equal(expected, UDS.UDS_Resp_En);
            if (expected == UDS_Resp_En_t.UDS_PROCEED_E)
            {
                Assert.Equal(response, UDS.ResponseBuff);
            }
            else
            {
                Assert.Equal(response[2], UDS.NRC_u8);
            }
        }
    }
}
