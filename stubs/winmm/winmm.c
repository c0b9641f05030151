/* Stand-in for Windows' winmm.dll, for running VoiceChatService off Windows (the tests build it as
   winmm.dll.so). It exports only the timer calls that ConnectAsync and Disconnect make; Linux needs
   no timer change, so both just answer TIMERR_NOERROR (0). The sound device is not stood in for. */
unsigned int timeBeginPeriod(unsigned int period) { (void)period; return 0; }
unsigned int timeEndPeriod(unsigned int period) { (void)period; return 0; }
