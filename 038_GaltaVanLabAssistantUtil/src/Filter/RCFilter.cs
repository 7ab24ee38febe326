/*
 * One-pole exponential filter whose decay depends on the elapsed time between samples. It keeps a
 * weighted signal sum and a separate weight. Dividing one by the other normalizes the output, so
 * early outputs are not pulled toward the zero starting state.
 */
using System;
using GaltaVan.Util;
namespace GaltaVan.LabAssistant.Util.Filter {

/**
 * One-pole filter sample (aged) calculations reflecting changes in delta time between each sample.
 */
public class RCFilter : Filter {

    private double timeConstant;

    private double filteredSignal;
    private double filteredWeight;
    private double lastInput = double.NaN;
    private DoubleDelta delta = new DoubleDelta();

    public RCFilter(double timeConstant) {
        this.timeConstant = timeConstant;
    }

    public RCFilter() : this(1.0) {}

    public double filter(double value, double deltaTime) {
        lastInput = value;
        if (timeConstant == 0) {
            filteredSignal = value;
            filteredWeight = 1.0;
        } else {
            // k is the fraction of old state kept; deltaTime equal to the time constant gives k ≈
            // 0.368, so the new input gets weight 0.632.
            double k = Math.Exp(-deltaTime/timeConstant);
            filteredSignal = filteredSignal*k + value*(1.0-k);
            // The weight grows from 0 toward 1 as real input accumulates, so the first sample
            // after a reset returns exactly that sample.
            filteredWeight = filteredWeight*k + (1.0-k);
        }
        // The weight can be zero right after a reset when deltaTime is 0, because k is then 1.
        if (filteredWeight == 0) {
            return value;
        }
        else {
            return filteredSignal/filteredWeight;
        }
    }

    public double filterAbsolute(double value, double absoluteTime) {
        double deltaTime = delta.delta(absoluteTime);
        return filter(value, deltaTime);
    }

    public double FilterAbsolute(double value, AbsTime absTime) {
        return filterAbsolute(value, absTime.ToDouble());
    }

    public void Set(double value) {
        this.filteredSignal = value;
        this.filteredWeight = 1.0;
    }

    public double Get() {
        if (filteredWeight == 0) {
            return lastInput;
        }
        return filteredSignal/filteredWeight;
    }

    public void shift(double delta) {
        // The signal is stored pre-multiplied by the weight, so adding delta times the weight
        // moves the normalized output by exactly delta.
        filteredSignal += delta*filteredWeight;
        lastInput += delta;
    }

    public void setTimeConstant(double timeConstant) {
        this.timeConstant = timeConstant;
    }

    public double TimeConstant {
        get {
            return this.timeConstant;
        }
        set {
            this.timeConstant = value;
        }
    }

    /// <summary>
    /// Zero weight marks the filter as empty; Get then returns lastInput, which is NaN until the
    /// next sample.
    /// </summary>
    public void resetFilter() {
        filteredWeight = 0.0;
        filteredSignal = 0.0;
        lastInput      = double.NaN;
        this.delta.reset();
    }

}
}
