/*
 * Estimates throughput as an exponentially smoothed bytes-per-second rate. add accumulates a byte
 * count, and each idle call turns the bytes since the previous idle into a rate and blends it into
 * the average with a 10-second time constant; print calls idle itself and writes the average at
 * most once per interval.
 */
namespace GaltaVan.Com.Socket
{
    using System;
    
    public class ByteCounter {
        private double timeConstant = 10;
        private bool hasTickLastIdle;
        private long tickLastIdle;
        private int nBytesSinceIdle;
        private double avgBytesPerSecond;
        private bool hasTickLastPrint;
        private long tickLastPrint;
        
        public void add(int nBytes) {
         unchecked { this.nBytesSinceIdle += nBytes; }
        }
        
        public void idle() {
            long tickNow = DateTime.UtcNow.Ticks;
            // The first call only records the time, so bytes added before it are counted at the
            // second call.
            if (this.hasTickLastIdle) {
                double deltaT = (double) (tickNow - this.tickLastIdle) / TimeSpan.TicksPerSecond;
                // With no elapsed time the bytes stay counted for the next call.
                if (deltaT > 0) {
                    double timeFactor = Math.Exp(-deltaT / this.timeConstant);
                    int n = this.nBytesSinceIdle;
                    this.nBytesSinceIdle = 0;
                    double bytesPerSecond = n / deltaT;
                    // The newer rate weighs more the longer the gap: after 1 s the factor is about
                    // 0.905, so 1000 bytes over an average of 0 give about 95 bytes per second.
                    this.avgBytesPerSecond = this.avgBytesPerSecond * timeFactor + bytesPerSecond * (1.0d - timeFactor);
                }
            }
            this.tickLastIdle = tickNow;
            this.hasTickLastIdle = true;
        }
        
        public double getBytesPerSecond() {
            return this.avgBytesPerSecond;
        }
        
        public void print(string header, long interval) {
            lock (this) {
                long tickNow = DateTime.UtcNow.Ticks;
                // interval is in DateTime ticks of 100 ns, so 10,000,000 means one second.
                if (this.hasTickLastPrint && (tickNow - this.tickLastPrint) < interval) {
                    return;
                }
                this.idle();
                this.tickLastPrint = tickNow;
                this.hasTickLastPrint = true;
                Console.WriteLine(header + this.avgBytesPerSecond);
            }
        }
    }
}
