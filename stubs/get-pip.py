# Stand-in for pip's bootstrap script, which is downloaded from the internet: it installs pip from the
# wheel that this machine's Python bundles (ensurepip), with no network. python.exe's stand-in sets
# PIP_TARGET, so pip lands in the private Python's Lib/site-packages.
import glob, os, subprocess, sys, ensurepip

wheel = glob.glob(os.path.join(os.path.dirname(ensurepip.__file__), "_bundled", "pip-*.whl"))[0]
sys.exit(subprocess.call([sys.executable, os.path.join(wheel, "pip"), "install", "--no-index", wheel] + sys.argv[1:]))
