/*
 * Groups three lists of product records, each starting empty, and derives a hash code from the
 * whole object's JSON form.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Services.IikoServices.Models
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

        public override int GetHashCode()
        {
            // Serializes with Json.NET, hashes the UTF-8 text with SHA-256 and reads the first
            // four digest bytes as an int, so any change to a list changes the result.
            var json = JsonConvert.SerializeObject(this);
            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                return BitConverter.ToInt32(sha256.ComputeHash(bytes), 0);
            }
        }
    }
}
