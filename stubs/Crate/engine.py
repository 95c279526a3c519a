# Stand-in for the Crate app's engine: ear() loads the audio parts that the installer puts in place.
import importlib


def ear():
    for m in "numpy scipy soundfile soxr librosa transformers imageio_ffmpeg torch".split():
        importlib.import_module(m)
    print("the audio parts are all in place")
