#!/bin/sh
# Writes the input of the Arrhenius trial where it reads it (relative to the current folder, as
# MONO_IOMAP=all maps the trial's c:\ paths): AVG110.dat, AVG130.dat and AVG150.dat, each a heat
# flow (W) against time (s), tab separated, of a first-order reaction giving 1 J whose rate
# constant follows Arrhenius (Ea 100 kJ/mol, 0.001/s at 130 C).
dir='c:/Documents and settings/labuser/mina dokument/results/project/arrhenius'
mkdir -p "$dir"
for t in 110 130 150; do
  awk -v T="$t" 'BEGIN {
    k = 0.001 * exp(-100000 / 8.314 * (1 / (T + 273.15) - 1 / 403.15));
    for (i = 0; i < 2000; i++) { s = i * 10 / k / 2000; printf "%.6f\t%.9g\n", s, k * exp(-k * s) }
  }' > "$dir/AVG$t.dat"
done
