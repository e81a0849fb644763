/*
 * Groups marking products, beer kegs and dish infos into one set. All three lists start empty
 * rather than null. Its hash is derived from its whole JSON form.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ProductData
    {
        public ProductData()
        {
            MarkingProducts = new List<MarkingProduct>();
            KegsBeer = new List<KegsBeer>();
            LanroVelDishes = new List<LanroVelDishInfo>();
        }
        public List<MarkingProduct> MarkingProducts { get; set; }
        public List<KegsBeer> KegsBeer { get; set; }
        public List<LanroVelDishInfo> LanroVelDishes { get; set; }

        /// <summary>
        /// Serializes the object to JSON, hashes the ASCII bytes with SHA-256, and returns the
        /// first four digest bytes as an int. Instances with identical JSON therefore get identical
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            var json = JsonConvert.SerializeObject(this);
            using (SHA256 sha256Hash = SHA256.Create())
            {
                var bytes = Encoding.ASCII.GetBytes(json);
                return BitConverter.ToInt32(sha256Hash.ComputeHash(bytes), 0);
            }
        }
    }
}
