namespace UCHLuckyWheel
{
    /// <summary>Ergebnis des Glücksrads</summary>
    internal enum WheelOutcome
    {
        /// <summary>Tod</summary>
        Death,
        /// <summary>Muenze</summary>
        Coin,
        /// <summary>nichts</summary>
        Nothing
    }
}
