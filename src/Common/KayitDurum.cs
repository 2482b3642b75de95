/*
 * Record status with explicit integer values, so reordering members keeps the numbers.
 */
namespace ElmeMex.Masaustu.Common;

public enum KayitDurum { Aktif = 0, Pasif = 1, Silinen = 2 }
