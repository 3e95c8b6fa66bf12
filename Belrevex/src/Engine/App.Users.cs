/*
 * Manages user accounts and computes sale discounts. SaveUserRecord validates a create or edit and
 * applies it. It hashes any new password with PasswordHash36 and stores permissions through
 * K15SaveUserPerms. It then drops that user's sessions from the shared Sessions map, which maps
 * session ids to user ids. SetOwnPassword does the same session cleanup after a self-service
 * change. PublicUser is the outward view of a user and leaves out passwordHash. SaleDiscount turns
 * the request's discount fields into an amount and a total.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Belrevex.Core;
namespace Belrevex.Engine {
public partial class App {
public static JObj PublicUser(JObj u) { return U.O("id", u["id"], "username", u["username"], "displayName", u["displayName"], "role", u["role"], "active", u["active"], "perms", K15PublicPerms(u)); }
/// <summary>
/// Inactive users never match, so they cannot be found by username here.
/// </summary>
public JObj UserByUsername(string username) { foreach (var u in Arr("users").Objs()) if (U.Eq(u.Str("username"), username) && u.Bool("active")) return u; return null; }

/// <summary>
/// An empty id creates a user, and any other id must exist.
/// </summary>
public JObj SaveUserRecord(JObj body, string actorId) {
    var username = body.Str("username").Trim(); var name = body.Str("displayName").Trim(); var id = body.Str("id");
    if (!U.Match(username, "^[\\p{L}\\p{N}_.@-]{2,40}$")) throw new UserError("Kullanıcı adı 2–40 harf/rakam içermeli; boşluk kullanmayın.");
    if (name.Length == 0 || name.Length > 80) throw new UserError("Görünen ad 1–80 karakter olmalıdır.");
    if (!U.In(body.Str("role"), "Yönetici", "Kasiyer")) throw new UserError("Geçerli bir rol seçin.");
    // Uniqueness is checked against every user, inactive ones included.
    foreach (var other in Arr("users").Objs()) if (U.Eq(other.Str("username"), username) && !U.Eq(other.Str("id"), id)) throw new UserError("Bu kullanıcı adı zaten kullanılıyor.");
    var target = id.Length > 0 ? Arr("users").FindByIdCi(id) : null;
    if (id.Length > 0 && target == null) throw new UserError("Kullanıcı bulunamadı.");
    // A new user needs a password. On an edit, an empty password keeps the stored hash.
    var password = body.Str("password"); if ((target == null || password.Length > 0) && (password.Length < 1 || password.Length > 128)) throw new UserError("Parola boş olamaz (en fazla 128 karakter).");
    // The acting user cannot deactivate themselves or change their own role.
    if (target != null && U.Eq(target.Str("id"), actorId) && (!body.Bool("active") || !U.Eq(body.Str("role"), target.Str("role")))) throw new UserError("Kendi hesabınızı pasifleştiremez veya rolünüzü değiştiremezsiniz.");
    // Demoting or deactivating an active admin is refused when no other active admin would remain.
    if (target != null && U.Eq(target.Str("role"), "Yönetici") && target.Bool("active") && (!body.Bool("active") || !U.Eq(body.Str("role"), "Yönetici"))) {
        int count = 0; foreach (var u in Arr("users").Objs()) if (!U.Eq(u.Str("id"), id) && u.Bool("active") && U.Eq(u.Str("role"), "Yönetici")) count++;
        if (count == 0) throw new UserError("En az bir aktif yönetici bulunmalıdır.");
    }
    // Placeholder fields are overwritten on the next line; this creates only the id.
    if (target == null) { target = U.O("id", U.NewId(), "username", "", "displayName", "", "role", "Kasiyer", "active", true, "passwordHash", ""); Arr("users").Add(target); }
    target.Set("username", username).Set("displayName", name).Set("role", body.Str("role")).Set("active", body.Bool("active"));
    if (password.Length > 0) target.Set("passwordHash", PasswordHash36(password));
    K15SaveUserPerms(body, target);
    // Keys are copied before removal so the map can change during the loop. The target is signed
    // out, except when the actor edits themselves.
    foreach (var sid in new List<string>(Sessions.Keys)) if (U.Eq(Sessions[sid], target.Str("id")) && !U.Eq(target.Str("id"), actorId)) Sessions.Remove(sid);
    return PublicUser(target);
}

public void SetOwnPassword(JObj user, JObj body) {
    if (!VerifyPassword36(body.Str("currentPassword"), user.Str("passwordHash"))) throw new UserError("Mevcut parola hatalı.");
    var pass = body.Str("password"); if (pass.Length < 1 || pass.Length > 128) throw new UserError("Yeni parola boş olamaz (en fazla 128 karakter).");
    user.Set("passwordHash", PasswordHash36(pass));
    // Every session of this user is removed, the current one included.
    foreach (var id in new List<string>(Sessions.Keys)) if (U.Eq(Sessions[id], user.Str("id"))) Sessions.Remove(id);
}

// İskonto: "amount" tutarı discountValue'dan, "percent" yüzdeyi discountPercent'ten
// okur; tutar ara toplamı, yüzde 100'ü geçemez.
public static Discount SaleDiscount(double subtotal, JObj body) {
    // An empty mode means percent.
    var mode = body.Str("discountMode"); if (mode.Length == 0) mode = "percent";
    if (!U.In(mode, "percent", "amount")) throw new UserError("İskonto türü geçersiz.");
    double value = U.Eq(mode, "amount") ? body.Num("discountValue") : body.Num("discountPercent");
    // Values rejected by U.Bad or below zero fail before any math.
    if (U.Bad(value) || value < 0) throw new UserError("İskonto sıfır veya pozitif olmalıdır.");
    double amt, pct;
    if (U.Eq(mode, "amount")) {
        if (value > subtotal) throw new UserError("İskonto tutarı ara toplamı geçemez.");
        // Example: subtotal 200 with amount 50 gives 25 percent and a total of 150. A subtotal of
        // 0 gives 0 percent.
        amt = U.RoundA(value, 2); pct = subtotal > 0 ? amt / subtotal * 100 : 0;
    } else {
        if (value > 100) throw new UserError("İskonto yüzdesi 100 değerini geçemez.");
        // Example: subtotal 199.99 at 10 percent gives an amount of 20.00 from 19.999 and a total
        // of 179.99.
        pct = value; amt = U.RoundA(subtotal * pct / 100, 2);
    }
    return new Discount { Mode = mode, Value = value, Percent = pct, Amount = amt, Total = U.RoundA(subtotal - amt, 2) };
}
}
}
