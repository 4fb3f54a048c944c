# Stands in for xtalx.tools.z_sensor.cli_track_mode: sweeps the fork of one sensor around its
# resonance and prints each stable point's peak, width, fit R squared, density, viscosity and
# temperature.
from . import _sim


def point(rng, index):
    peak, width, temp_hz = _sim.measure(rng)
    _sim.log("C", f"chirp {peak - 5 * width:.0f} {peak + 5 * width:.0f}")
    density, viscosity = _sim.density_viscosity_from(peak, width)
    temperature = _sim.temperature_from(temp_hz)
    _sim.log("H", f"i {index} f0 {peak - 5 * width:.3f} f1 {peak + 5 * width:.3f} peak_hz {peak:.5f} "
                  f"peak_fwhm {width:.6f} RR {_sim.fit_r_squared(rng, peak, width):.5f} temp_hz {temp_hz:.5f} "
                  f"D {density:.6f} V {viscosity:.6f} T {temperature:.4f}")


sn = _sim.open_sensor("cli_track_mode")
_sim.log("I", f"tracking sensor {sn}")
_sim.run(sn, point)
