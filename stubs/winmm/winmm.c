/* Stands in for Windows' winmm.dll: Linux timers need no period, so both calls succeed (TIMERR_NOERROR). */
unsigned int timeBeginPeriod(unsigned int uPeriod) { return 0; }
unsigned int timeEndPeriod(unsigned int uPeriod) { return 0; }
