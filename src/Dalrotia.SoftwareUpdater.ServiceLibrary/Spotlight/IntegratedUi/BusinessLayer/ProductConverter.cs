/*
 * Builds the serializable Dto.Product from a core Product, filling each field through a small
 * helper. Convert is the only public entry and rejects a null product. Failures in icon decoding
 * and URL parsing become null fields instead of exceptions, so one bad product field does not stop
 * the conversion. The state and available-version fields are both derived from the same
 * NeedUpgrade flag.
 */
using System;
using static System.Convert;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dto = Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public static class ProductConverter
    {
        public static Dto.Product Convert(Product swuProduct)
        {
            if (swuProduct == null)
            {
                throw new ArgumentNullException(nameof(swuProduct));
            }

            return new Dto.Product
            {
                Id = CreateProductIdentifier(swuProduct),
                Name = GetName(swuProduct),
                ProductState = GetProductState(swuProduct),
                ProductUpdateSeverity = GetProductUpdateSeverity(swuProduct),
                ProductVersion = GetProductVersion(swuProduct),
                AvailableProductVersion = GetAvailableProductVersion(swuProduct),
                ProductIcon = GetProductIcon(swuProduct),
                ManualUpdateUrl = GetManualUpdateUrl(swuProduct)
            };
        }

        private static ProductIdentifier CreateProductIdentifier(Product swuProduct)
        {
            return new ProductIdentifier(swuProduct.UniqueId);
        }

        private static string GetName(BaseProduct swuProduct)
        {
            return swuProduct.DisplayName;
        }

        private static Dto.ProductUpdateSeverity GetProductUpdateSeverity(BaseProduct swuProduct)
        {
            // Plain numeric cast, so the DTO value is whatever integer MaxSeverity holds; both
            // enums must keep matching numbers, and an unmatched number passes through as an
            // unnamed value.
            return (Dto.ProductUpdateSeverity)swuProduct.MaxSeverity;
        }

        private static Dto.ProductVersion GetProductVersion(BaseProduct swuProduct)
        {
            return new Dto.ProductVersion
            {
                DisplayVersion = swuProduct.DisplayVersion
            };
        }

        private static Dto.ProductState GetProductState(BaseProduct swuProduct)
        {
            // Outdated only when the NeedUpgrade flag is set in Group, whatever other flags are
            // set with it; otherwise UpToDate.
            if (swuProduct.Group.HasFlag(ProductsGroup.NeedUpgrade))
            {
                return Dto.ProductState.Outdated;
            }
            return Dto.ProductState.UpToDate;
        }

        private static Dto.ProductIcon GetProductIcon(Product swuProduct)
        {
            return new Dto.ProductIcon
            {
                BitmapData = ExtractBitmapIcon(swuProduct)
            };
        }

        private static byte[] ExtractBitmapIcon(Product swuProduct)
        {
            try
            {
                // Replace strips every occurrence of the PNG data-URL prefix, leaving the Base64
                // body to decode into raw bytes.
                return FromBase64String(BinaryFileManager.GetApplicationIconString(swuProduct.ProductIcon, false).Replace("data:image/png;base64,", string.Empty));
            }
            catch
            {
                // Any exception while fetching or decoding the icon, such as malformed Base64,
                // leaves BitmapData null.
                return null;
            }
        }

        private static Dto.ProductVersion GetAvailableProductVersion(Product swuProduct)
        {
            // Uses the same flag test as GetProductState, so AvailableProductVersion is null
            // exactly when the state is UpToDate.
            if (!swuProduct.Group.HasFlag(ProductsGroup.NeedUpgrade))
            {
                return null;
            }

            return new Dto.ProductVersion
            {
                DisplayVersion = swuProduct.NewVersion
            };
        }

        private static Uri GetManualUpdateUrl(BaseProduct swuProduct)
        {
            Uri productDefaultUrl = null;
            // TryCreate leaves the out value null when the default URL is null or not absolute,
            // for example a relative path like "download/setup", so ManualUpdateUrl becomes null
            // instead of throwing.
            Uri.TryCreate(swuProduct.ProductDefaultUrl, UriKind.Absolute, out productDefaultUrl);

            return productDefaultUrl;
        }
    }
}
