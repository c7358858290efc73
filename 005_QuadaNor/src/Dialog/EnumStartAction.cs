namespace QuadaNor.Dialog
{
    public enum EnumStartAction
    {
        /// <summary>
        /// Default 0 is StartFromCheckIn, the value an unset field takes.
        /// </summary>
        StartFromCheckIn = 0,
        StartFromLastCheckIn,
        StartFromLocalData,
        /// <summary>
        /// The same choice as StartFromLastCheckIn (StartDialog's "continue" option): the saved
        /// check-in session is resumed.
        /// </summary>
        StartFromSameCheckIn = StartFromLastCheckIn
    }
}
