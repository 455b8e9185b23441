#!/bin/sh
# Stand-in for the main Quavono app that StartupHelper launches: it only records the arguments it
# was started with, printing them and writing them to app-args.txt in its working folder.
echo "$*"
echo "$*" > app-args.tmp && mv app-args.tmp app-args.txt
