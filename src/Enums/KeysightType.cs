namespace KeysightManager.Enums
{
    /// <summary>
    /// Represents the different types of Keysight multimeters supported.
    /// </summary>
    public enum KeysightType
    {
        /// <summary>
        /// The leading underscore exists only because an identifier cannot start with a digit.
        /// </summary>
        U2741A,
        EDU34450A,
        _34470A
    }
}
