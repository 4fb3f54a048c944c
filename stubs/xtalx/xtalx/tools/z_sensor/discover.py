# Stands in for xtalx.tools.z_sensor.discover: lists the serial numbers of the sensors plugged in.
from . import _sim

for sn in _sim.sensors():
    print(f"Sensor SN: {sn}")
