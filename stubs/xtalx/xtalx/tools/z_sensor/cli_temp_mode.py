# Stands in for xtalx.tools.z_sensor.cli_temp_mode: reads one sensor's temperature crystal and
# prints its frequency and the temperature it gives.
from . import _sim


def point(rng, index):
    _, _, temp_hz = _sim.measure(rng)
    _sim.log("I", f"temp_hz {temp_hz:.5f} T {_sim.temperature_from(temp_hz):.4f}")


sn = _sim.open_sensor("cli_temp_mode")
_sim.run(sn, point)
