namespace HighSeatPlus
{
    /// <summary>
    /// What the delta client has received on this connection. Cleared each time one
    /// opens.
    /// </summary>
    public static class DeltaClientStats
    {
        public static int Packages;
        public static int Deltas;
        public static int Whole;
        public static int Asked;
        public static bool GaveUp;

        /// <summary>
        /// Read live from HeldCopies, so Reset does not zero it; HeldCopies.Clear does, on connect.
        /// </summary>
        public static int Held { get { return HeldCopies.Count; } }

        internal static void Received(int deltas, int whole)
        {
            Packages++;
            Deltas += deltas;
            Whole += whole;
        }

        internal static void CountAsked(int count) { Asked += count; }

        /// <summary>
        /// Called on each new server connection, together with HeldCopies.Clear.
        /// </summary>
        internal static void Reset()
        {
            Packages = 0;
            Deltas = 0;
            Whole = 0;
            Asked = 0;
            GaveUp = false;
        }
    }
}
