using System;

namespace Rendarex.Core.Providers;

/// <summary>What the user needs to complete a device-code (RFC 8628) sign-in, surfaced to the UI so it can show the code and the verification page. <paramref name="Message"/> is ready to display.</summary>
/// <param name="UserCode">The short code the user enters on <paramref name="VerificationUri"/>.</param>
/// <param name="VerificationUri">Where the user goes to enter <paramref name="UserCode"/>.</param>
/// <param name="ExpiresIn">How long the code stays valid.</param>
/// <param name="Message">A human-readable instruction line (e.g. “go to … and enter …”).</param>
public sealed record DeviceCodePrompt(string UserCode, string VerificationUri, TimeSpan ExpiresIn, string Message);

/// <summary>The signed-in Minecraft profile.</summary>
/// <param name="Uuid">The player UUID.</param>
/// <param name="Username">The player name.</param>
/// <param name="SkinUrl"><c>textures.SKIN.url</c>, or <c>null</c> for the default skin.</param>
/// <param name="SkinVariant">"classic" (wide) or "slim" (alex), or <c>null</c>.</param>
/// <param name="CapeUrl"><c>textures.CAPE.url</c>, or <c>null</c> for no cape.</param>
public sealed record MinecraftProfile(string Uuid, string Username, string? SkinUrl, string? SkinVariant, string? CapeUrl);
