/*
 * Computes the percentage rise or fall between a low and a high price, and target prices from such
 * percentages. Two estimators turn three alternating rises and falls into a predicted next
 * percentage. The price-based estimators first reduce price pairs to percentages with
 * YukselisYuzde and DususYuzde. The percentage-based ones check that every value is positive
 * before applying their formula.
 */
using System;

namespace ideal
{
    /// <summary>
    /// Hareket tahmini yapar
    /// </summary>
    public static class HareketTahminleyici
    {
        /// <summary>
        /// Example: dip 100 and tepe 120 give 20. A dip of zero or below throws, and a tepe below
        /// the dip gives a negative result.
        /// </summary>
        public static double YukselisYuzde(double dip, double tepe)
        {
            if (dip <= 0) throw new ArgumentException("Dip değeri 0'dan büyük olmalıdır.", nameof(dip));

            return ((tepe - dip) / dip) * 100.0;
        }

        /// <summary>
        /// Example: tepe 120 and dip 90 give 25. A tepe of zero or below throws.
        /// </summary>
        public static double DususYuzde(double tepe, double dip)
        {
            if (tepe <= 0) throw new ArgumentException("Tepe değeri 0'dan büyük olmalıdır.", nameof(tepe));

            return ((tepe - dip) / tepe) * 100.0;
        }

        // Hedef fiyatlar
        public static double HedefFiyatYukari(double sonDip, double yukselisYuzde)
            => sonDip * (1.0 + (yukselisYuzde / 100.0));

        /// <summary>
        /// Example: sonTepe 200 with dususYuzde 10 gives 180.
        /// </summary>
        public static double HedefFiyatAsagi(double sonTepe, double dususYuzde)
            => sonTepe * (1.0 - (dususYuzde / 100.0));

    
        /// <summary>
        /// Üç tepe/dip çiftinden yüzdeleri hesaplar ve TahminSonrakiYukselisYuzdeDegerleri(u1,u2,d1,d2,d3) ile tahmin eder
        /// </summary>
        public static double TahminSonrakiYukselisYuzde(
            double tepe1, double dip1,
            double tepe2, double dip2,
            double tepe3, double dip3)
        {
            // Pairs each high with the next low and each low with the following high. A "fall"
            // that actually rises gives a negative percentage, which the checks then reject.
            double d1 = DususYuzde(tepe1, dip1);
            double u1 = YukselisYuzde(dip1, tepe2);

            double d2 = DususYuzde(tepe2, dip2);
            double u2 = YukselisYuzde(dip2, tepe3);

            double d3 = DususYuzde(tepe3, dip3);

            return TahminSonrakiYukselisYuzdeDegerleri(u1, u2, d1, d2, d3);
        }
        /// <summary>
        /// Worked example: with u1 = u2 = 20 and d1 = d2 = d3 = 10, we get A = 2, C = 0.5, f = 10,
        /// a1 = 15, b1 = 0.5, c1 = 0.5, and the result is 7.5.
        /// </summary>
        public static double TahminSonrakiYukselisYuzdeDegerleri(
            double u1, double u2,
            double d1, double d2, double d3)
        {
            KontrolPozitif(u1, nameof(u1));
            KontrolPozitif(u2, nameof(u2));
            KontrolPozitif(d1, nameof(d1));
            KontrolPozitif(d2, nameof(d2));
            KontrolPozitif(d3, nameof(d3));

            double A = u2 / d1;
            double C = (d1 / d3) / A;
            double f = (d1 + d2 + d3) / 3.0;

            double a1 = (d2 + u2) / 2.0;
            double b1 = (f / d3) / A;
            double c1 = Math.Sqrt(C * b1);

            return a1 * c1;
        }

  
        public static double TahminSonrakiDususYuzde(
            double dip1, double tepe1,
            double dip2, double tepe2,
            double dip3, double tepe3)
        {
            // u1 = dip1'den tepe1'e, d1 = tepe1'den dip2'ye ...
            double u1 = YukselisYuzde(dip1, tepe1);
            // Here each rise comes from a low to its own high, and each fall from that high to the
            // next low.
            double d1 = DususYuzde(tepe1, dip2);

            double u2 = YukselisYuzde(dip2, tepe2);
            double d2 = DususYuzde(tepe2, dip3);

            double u3 = YukselisYuzde(dip3, tepe3);

            return TahminSonrakiDususYuzdeDegerleri(u1, u2, u3, d1, d2);
        }
        public static double TahminSonrakiDususYuzdeDegerleri(
            double u1, double u2, double u3,
            double d1, double d2)
        {
            KontrolPozitif(u1, nameof(u1));
            KontrolPozitif(u2, nameof(u2));
            KontrolPozitif(u3, nameof(u3));
            KontrolPozitif(d1, nameof(d1));
            KontrolPozitif(d2, nameof(d2));

            // Worked example: with u1 = u2 = u3 = 20 and d1 = d2 = 10, we get A = 0.5, C = 2, f =
            // 20, a1 = 15, b1 = 2, c1 = 2, and the result is 30. As in the other estimator, a1
            // averages d2 and u2.
            double A = d2 / u1;
            double C = (u1 / u3) / A;
            double f = (u1 + u2 + u3) / 3.0;

            double a1 = (d2 + u2) / 2.0;
            double b1 = (f / u3) / A;
            double c1 = Math.Sqrt(C * b1);

            return a1 * c1;
        }

        /// <summary>
        /// Zero is rejected as well, so every divisor in the two formulas is non-zero.
        /// </summary>
        private static void KontrolPozitif(double value, string name)
        {
            if (value <= 0) throw new ArgumentException($"{name} 0'dan büyük olmalıdır.", name);
        }
    }
}
