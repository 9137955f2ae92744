/*
 * Four access outcomes, all of which LocalLicenseService.Status can produce: trial, licensed,
 * expired, or error.
 */
namespace WindowsCompanion.Core.Licensing;

public enum AccessState { Trial, Full, Expired, Error }
