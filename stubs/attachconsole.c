/* Stand-in for kernel32's AttachConsole under Mono (loaded with LD_PRELOAD).
 * Mono maps kernel32.dll onto its own process, which has no AttachConsole; on Linux the
 * process already writes to the terminal it was started from, so attaching always succeeds. */
int AttachConsole(int pid) { (void)pid; return 1; }
