# Stands in for the XtalX TCSC density/viscosity sensor behind the xtalx tools: a simulated
# tuning-fork resonator in a fluid. The sensors plugged in and the fluid they sit in come from the
# environment:
#   XTALX_SENSORS      serial numbers of the sensors on the bus, comma separated (default none)
#   XTALX_DENSITY      fluid density in g/mL (default 0.9982)
#   XTALX_VISCOSITY    fluid viscosity in cP (default 1.002)
#   XTALX_TEMPERATURE  fluid temperature in degC (default 20.0)
#   XTALX_PERIOD       seconds between measurements (default 1.0)
#   XTALX_POINTS       measurements before the tool exits; 0 runs until killed (default 0)
# The sensor measures the resonance peak and width and the temperature crystal's frequency, and
# computes density, viscosity and temperature back from them, as the tools print them, with the
# R squared of the resonance fitted to its sweep.
import argparse
import os
import random
import sys
import time

F_VACUUM = 32768.0      # resonance in vacuum, Hz
MASS_LOADING = 0.1      # per g/mL of fluid density
WIDTH_VACUUM = 2.0      # peak width in vacuum, Hz
WIDTH_LOADING = 2.0     # Hz per sqrt(g/mL * cP)
TEMP_HZ_25C = 262144.0  # temperature crystal at 25 degC, Hz
TEMP_COEFF = 3.0e-5     # relative change per degC

START = time.time()


def sensors():
    return [s.strip() for s in os.environ.get("XTALX_SENSORS", "").split(",") if s.strip()]


def _env(name, default):
    return float(os.environ.get(name, default))


def open_sensor(prog):
    """Parses --sensor and returns the serial number, or exits 1 when no such sensor is plugged in."""
    parser = argparse.ArgumentParser(prog=prog)
    parser.add_argument("--sensor")
    sn = parser.parse_args().sensor
    found = sensors()
    if sn is None and found:
        sn = found[0]
    if sn not in found:
        print(f"No sensor with serial number {sn} found", file=sys.stderr)
        sys.exit(1)
    return sn


def log(level, text):
    print(f"[{time.time_ns()} - {time.time() - START:.3f}] {level}: {text}", flush=True)


def resonance():
    """The peak and width the fork shows in the fluid."""
    density = _env("XTALX_DENSITY", "0.9982")
    viscosity = _env("XTALX_VISCOSITY", "1.002")
    return (F_VACUUM / (1 + MASS_LOADING * density) ** 0.5,
            WIDTH_VACUUM + WIDTH_LOADING * (density * viscosity) ** 0.5)


def measure(rng):
    """One sweep: the peak and width the fork shows in the fluid and the temperature crystal's
    frequency, each with a little measurement noise."""
    temperature = _env("XTALX_TEMPERATURE", "20.0")
    peak, width = resonance()
    peak += rng.gauss(0, 1e-4)
    width += rng.gauss(0, 1e-5)
    temp_hz = TEMP_HZ_25C * (1 + TEMP_COEFF * (temperature - 25)) + rng.gauss(0, 1e-4)
    return peak, width, temp_hz


def lorentzian(f, peak, width):
    return 1 / (1 + (2 * (f - peak) / width) ** 2)


def fit_r_squared(rng, peak, width, points=64):
    """R squared of the fitted resonance (peak, width) against the sweep it was fitted to: the
    fork's response at points across peak +- 5 widths, with 0.2 % amplitude noise."""
    true_peak, true_width = resonance()
    freqs = [peak - 5 * width + 10 * width * k / (points - 1) for k in range(points)]
    amps = [lorentzian(f, true_peak, true_width) + rng.gauss(0, 2e-3) for f in freqs]
    mean = sum(amps) / points
    residual = sum((a - lorentzian(f, peak, width)) ** 2 for f, a in zip(freqs, amps))
    return 1 - residual / sum((a - mean) ** 2 for a in amps)


def temperature_from(temp_hz):
    return 25 + (temp_hz / TEMP_HZ_25C - 1) / TEMP_COEFF


def density_viscosity_from(peak, width):
    density = ((F_VACUUM / peak) ** 2 - 1) / MASS_LOADING
    viscosity = ((width - WIDTH_VACUUM) / WIDTH_LOADING) ** 2 / density
    return density, viscosity


def run(sn, one_point):
    """Calls one_point(rng, index) every XTALX_PERIOD seconds, XTALX_POINTS times or until killed."""
    rng = random.Random(sn)
    period = _env("XTALX_PERIOD", "1.0")
    points = int(_env("XTALX_POINTS", "0"))
    index = 0
    try:
        while points == 0 or index < points:
            one_point(rng, index)
            index += 1
            if points == 0 or index < points:
                wake = time.time() + period
                log("I", f"sleep until {wake:.3f} s")
                time.sleep(period)
    except KeyboardInterrupt:
        pass
