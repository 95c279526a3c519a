# Stand-in for the Crate app's launcher: it leaves a file beside itself to say that it was opened.
import os

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "opened.txt"), "w") as f:
    f.write("Crate was opened\n")
