# Writes the stand-in download site into the folder it is given: python-3.12.10-embed-amd64.zip,
# get-pip.py, Crate.zip and wheels/ with a tiny stand-in wheel for each audio part.
#   python3 stubs/mirror.py DIR
import glob, os, shutil, subprocess, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
out = sys.argv[1]
os.makedirs(os.path.join(out, "wheels"), exist_ok=True)

tmp = tempfile.mkdtemp()
subprocess.check_call(["mcs", "-nologo", "-r:System.Core", "-out:" + os.path.join(tmp, "python.exe"), os.path.join(here, "python.cs")])
with zipfile.ZipFile(os.path.join(out, "python-3.12.10-embed-amd64.zip"), "w") as z:
    z.write(os.path.join(tmp, "python.exe"), "python.exe")
    z.write(os.path.join(tmp, "python.exe"), "pythonw.exe")
    z.writestr("python312._pth", "python312.zip\n.\n\n# Uncomment to run site.main() automatically\n#import site\n")
shutil.rmtree(tmp)

shutil.copy(os.path.join(here, "get-pip.py"), out)

with zipfile.ZipFile(os.path.join(out, "Crate.zip"), "w") as z:
    for f in glob.glob(os.path.join(here, "Crate", "*")):
        z.write(f, "Crate/" + os.path.basename(f))

for name in "numpy scipy soundfile soxr librosa transformers imageio-ffmpeg torch".split():
    mod, info = name.replace("-", "_"), name.replace("-", "_") + "-0.dist-info/"
    with zipfile.ZipFile(os.path.join(out, "wheels", mod + "-0-py3-none-any.whl"), "w") as z:
        z.writestr(mod + "/__init__.py", "# stand-in for %s\n" % name)
        z.writestr(info + "METADATA", "Metadata-Version: 2.1\nName: %s\nVersion: 0\n" % name)
        z.writestr(info + "WHEEL", "Wheel-Version: 1.0\nGenerator: mirror.py\nRoot-Is-Purelib: true\nTag: py3-none-any\n")
        z.writestr(info + "RECORD", "".join(f + ",,\n" for f in (mod + "/__init__.py", info + "METADATA", info + "WHEEL", info + "RECORD")))
