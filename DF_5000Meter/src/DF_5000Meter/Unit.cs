namespace DF_5000Meter
{
    /// <summary>
    /// The names stand for micrometre, millimetre and mil; mm is the only unit that Statistics
    /// converts.
    /// </summary>
    public enum Unit
    {
        /// <summary>
        /// 微米
        /// </summary>
        µm,
        /// <summary>
        /// 毫米
        /// </summary>
        mm,
        /// <summary>
        /// 密尔
        /// </summary>
        mils
    }
}
