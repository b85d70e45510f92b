namespace IxdaNo
{
    // A plan: who does what, subject to what target.
    public sealed class TribePlan
    {
        public string   Verb;
        public string[] Who;
        public string   Target;
        /// <summary>
        /// The constructor sets nothing, so every field starts out null.
        /// </summary>
        public TribePlan() { }
    }
}
