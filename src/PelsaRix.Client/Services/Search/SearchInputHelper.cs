using System;

namespace PelsaRix.Client.Services.Search
{
    /// <summary>
    /// کمک‌متد مشترک برای نرمال‌سازی و اعتبارسنجی ورودی‌های جستجو در کل اپ.
    /// </summary>
    public static class SearchInputHelper
    {
        /// <summary>
        /// متن را Trim می‌کند؛ اگر null یا empty شود به null تبدیل می‌کند.
        /// </summary>
        public static string? Normalize(string? value)
        {
            // Whitespace-only input also becomes null, so callers need only a null check rather
            // than separate empty and blank checks.
            if (string.IsNullOrWhiteSpace(value))
                return null;
            return value.Trim();
        }

        /// <summary>
        /// اعتبارسنجی فعال برای جستجوی VAG:
        /// - PartNumber: حداقل 6 کاراکتر بعد از Trim
        /// - SoftwareNumber: حداقل 4 کاراکتر
        /// - Brand: حداقل 3 کاراکتر
        /// </summary>
        public static bool ValidateVagSearch(string? partNumber, string? softwareNumber, string? brand)
        {
            var normalizedPartNumber = Normalize(partNumber) ?? string.Empty;
            var normalizedSoftwareNumber = Normalize(softwareNumber) ?? string.Empty;
            var normalizedBrand = Normalize(brand) ?? string.Empty;

            // Any single field reaching its minimum is enough. For example, part "12345" (5
            // characters) fails, but software "1234" passes, so the whole search is valid. All
            // fields empty returns false.
            return normalizedPartNumber.Length >= SearchConstants.MinPartNumberLength || normalizedSoftwareNumber.Length >= SearchConstants.MinSoftwareNumberLength || normalizedBrand.Length >= SearchConstants.MinBrandLength;
        }

        /// <summary>
        /// قوانین اعتبارسنجی صفحهٔ ORI:
        /// - PartNumber: حداقل 6 کاراکتر
        /// - SoftwareNumber: حداقل 4 کاراکتر
        /// - EcuBuild: حداقل 3 کاراکتر
        /// - VehicleProducer: حداقل 3 کاراکتر
        /// </summary>
        public static bool ValidateOriSearch(string? partNumber, string? softwareNumber, string? ecuBuild, string? vehicleProducer)
        {
            var normalizedPartNumber = Normalize(partNumber) ?? string.Empty;
            var normalizedSoftwareNumber = Normalize(softwareNumber) ?? string.Empty;
            var normalizedEcuBuild = Normalize(ecuBuild) ?? string.Empty;
            var normalizedVehicleProducer = Normalize(vehicleProducer) ?? string.Empty;

            // This uses the same any-of rule as the VAG check. Here the third and fourth fields
            // each need 3 characters.
            return normalizedPartNumber.Length >= SearchConstants.MinPartNumberLength || normalizedSoftwareNumber.Length >= SearchConstants.MinSoftwareNumberLength || normalizedEcuBuild.Length >= SearchConstants.MinEcuBuildLength || normalizedVehicleProducer.Length >= SearchConstants.MinVehicleProducerLength;
        }
    }
}
