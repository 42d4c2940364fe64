namespace CalleLix.Domain;

/// <summary>
/// Bekletilen sepetin durumu.
/// Değerler DB'ye tamsayı olarak yazılıyor; sıra numarası sabit kalmalı (CheckoutMode ile
/// aynı şekilde).
/// </summary>
public enum HeldCartStatus { Held = 0, Resumed = 1, Deleted = 2 }
