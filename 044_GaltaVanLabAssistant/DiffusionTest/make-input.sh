#!/bin/sh
# Writes the input of the diffusion trial where it reads it (relative to the current folder, as
# MONO_IOMAP=all maps the trial's c:\ paths): "raw 55µm 2.dat", time (s) and heat flow, and
# "panel 55µm 2.dat", time and the reading outside (0, then 100 from 1000 s on), one sample a
# second. The heat flow is that of a 55 µm layer with a diffusion constant of 7.5625e-12 m2/s
# (7.5625e-8 cm2/s) behind the trial's delay, lag and vessel response.
dir='c:/Documents and settings/labuser/mina dokument/results/series'
mkdir -p "$dir"
awk -v raw="$dir/raw 55µm 2.dat" -v panel="$dir/panel 55µm 2.dat" 'BEGIN {
  n = 5000; D = 7.5625e-12; w = 5.5e-5; slots = 10; h = w / (slots - 1);
  for (i = 0; i < n; i++) ext[i] = i < 1000 ? 0 : 100;
  conc = 0; e = exp(-1 / 180);
  for (i = 0; i < n; i++) {
    d = i - 258; if (d < 0) d = 0;
    if (i > 0) conc = e * conc + (1 - e) * ext[d] / 100;
    c[0] = conc;
    if (i > 0) {
      for (j = 1; j < slots - 1; j++) delta[j] = (c[j - 1] + c[j + 1] - 2 * c[j]) * D / (h * h);
      for (j = 1; j < slots - 1; j++) c[j] += delta[j];
    }
    flow = -D / h * (c[slots - 1] - c[slots - 2]);
    if (i == 0) { b1 = flow; b2 = 0 }
    else { d2 = (flow - b1 - 412.616 * b2) / 7056.276; b1 += b2; b2 += d2 }
    printf "%d %.10g\n", i, 1e9 * b1 + 5 > raw;
    printf "%d %d\n", i, ext[i] > panel;
  }
}'
