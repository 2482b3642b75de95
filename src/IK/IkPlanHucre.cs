namespace ElmeMex.Masaustu.IK;

/// <summary>Vardiya planı ızgarasındaki bir hücre: gün tipi ve vardiya.</summary>
public readonly record struct IkPlanHucre(int GunTip, int VardiyaId);
