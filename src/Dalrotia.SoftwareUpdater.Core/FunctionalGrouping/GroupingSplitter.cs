/*
 * Places this machine in group A–E from its machine id, once, when the object is built, and keeps
 * the result in Identifier. The first four ASCII bytes form an int, and its two leading decimal
 * digits choose the band.
 */
namespace Dalrotia.SoftwareUpdater.Core.FunctionalGrouping
{
    public class GroupingSplitter
    {
        public EGroupIdentifierType Identifier;

        public GroupingSplitter()
        {
            Identifier = CalculateGroupRange();
        }

        private static EGroupIdentifierType CalculateGroupRange()
        {
            string machineId = DeviceInfo.GetMachineId();
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(machineId);

            // The bytes are read little-endian, so "1234" gives 0x34333231 = 875770417, whose
            // leading digits 87 select GroupE.
            int number = TakeNDigits(bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24), 2);
            var groupIdentifier = EGroupIdentifierType.GroupA;

            // Comparisons are strict, so only 21–39, 41–59, 61–79 and 81–99 move off GroupA; 0–20
            // and exactly 40, 60 and 80 stay GroupA.
            if (number > 20 && number < 40)
            {
                groupIdentifier = EGroupIdentifierType.GroupB;
            }

            if (number > 40 && number < 60)
            {
                groupIdentifier = EGroupIdentifierType.GroupC;
            }

            if (number > 60 && number < 80)
            {
                groupIdentifier = EGroupIdentifierType.GroupD;
            }

            if (number > 80 && number < 100)
            {
                groupIdentifier = EGroupIdentifierType.GroupE;
            }

            return number <= 100 ? groupIdentifier : EGroupIdentifierType.None;

        }

        private static int TakeNDigits(int number, int N)
        {
            number = System.Math.Abs(number);

            // Special case: 0 has 1 digit
            if (number == 0)
            {
                return number;
            }

            // Counts digits, so 1234567 gives 7 and the value is divided by 10^5 to leave 12;
            // values with fewer than N digits come back unchanged.
            int numDigits = (int)System.Math.Floor(System.Math.Log10(number) + 1);

            if (numDigits < N)
            {
                return number;
            }

            return (int)System.Math.Truncate(number / System.Math.Pow(10, numDigits - N));
        }
    }
}
