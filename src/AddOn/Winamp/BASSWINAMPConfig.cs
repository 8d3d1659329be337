namespace Un4seen.Bass.AddOn.Winamp
{
#pragma warning disable 1574, 1584, 1591

    #region ENUMs
    ///<summary>
    ///Config options
    ///</summary>
    public enum BASSWINAMPConfig 
    {
        /// <summary>
        /// the amount of time to wait to return status info about current output from the current input plugin
        /// </summary>
        BASS_WINAMP_CONFIG_INPUT_TIMEOUT = 1
    }
    #endregion

#pragma warning restore 1574, 1584, 1591
}
