/*
 * Holds each input of one transaction in its own fixed-length byte array, whose length caps that
 * field in bytes. clear() zeroes every array in place instead of replacing it, so the same buffers
 * serve the next transaction.
 */
namespace dotNET_ECRLIB
{
    // The inputs of the transaction in progress, as ECRLIB keeps them.
    public class InputData
    {
        public byte[] Msg_ID = new byte[4];
        public byte[] ECR_No = new byte[4];
        public byte[] ECR_Recpt_No = new byte[11];
        public byte[] Trans_Amt = new byte[13];
        public byte[] addfield1 = new byte[25];
        public byte[] addfield2 = new byte[25];
        public byte[] addfield3 = new byte[25];
        public byte[] addfield4 = new byte[25];
        public byte[] addfield5 = new byte[25];
        public byte[] ECR_BranchCode = new byte[51];
        public byte[] CustomData = new byte[4096];

        public void clear()
        {
            foreach (byte[] b in new[] { Msg_ID, ECR_No, ECR_Recpt_No, Trans_Amt, addfield1, addfield2, addfield3, addfield4, addfield5, ECR_BranchCode, CustomData })
                System.Array.Clear(b);
        }
    }
}
