# Stand-in for the serial device at the other end of the cable: a virtual serial port at $1 that sends back every byte it receives.
exec socat PTY,raw,echo=0,link="$1" EXEC:cat
