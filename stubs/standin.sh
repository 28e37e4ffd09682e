#!/bin/sh
# Stand-in for a driver installer (copied as opus_dpdu_driver_<version>.exe or
# opus_ssm3_driver_<version>.exe) and for Windows' net.exe and shutdown.exe (links to this file):
# it installs, stops and restarts nothing; it prints its own file name and its arguments.
echo "$(basename "$0") $*"
