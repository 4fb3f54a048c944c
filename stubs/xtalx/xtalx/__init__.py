# Stands in for the xtalx package (XtalX sensor tools); see tools/z_sensor/_sim.py.
