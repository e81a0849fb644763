// Stand-in for the POS host: what the stand-in host is filled with (terminal, points of sale, users, products,
// cafe session); the example host reads it from a JSON file.
using System;
using System.Collections.Generic;

namespace FrontHostStandIn
{
    public sealed class HostData
    {
        public string ApplicationVersion { get; set; } = "1.0.0";
        public string Restaurant { get; set; }
        public string TerminalsGroup { get; set; }
        public HostTerminalData Terminal { get; set; } = new HostTerminalData();
        public List<HostPointOfSaleData> PointsOfSale { get; set; } = new List<HostPointOfSaleData>();

        /// <summary>The first user is the cashier logged in at the terminal.</summary>
        public List<HostUserData> Users { get; set; } = new List<HostUserData>();

        public List<HostProductData> Products { get; set; } = new List<HostProductData>();
        public HostCafeSessionData CafeSession { get; set; }
    }

    public sealed class HostTerminalData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsMainTerminal { get; set; }
    }

    public sealed class HostPointOfSaleData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Guid CashRegisterId { get; set; }
        public string CashRegisterName { get; set; }
    }

    public sealed class HostUserData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Pin { get; set; }
        public string Card { get; set; }
        public string CellPhone { get; set; }
        public string Code { get; set; }
    }

    public sealed class HostProductData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string MeasuringUnit { get; set; } = "шт";
        public string Code { get; set; }

        /// <summary>Index of the point of sale (cash register) the product is sold through.</summary>
        public int PointOfSale { get; set; }

        public List<string> Sizes { get; set; }
        public bool ImmediateCookingStart { get; set; }
    }

    public sealed class HostCafeSessionData
    {
        public int Number { get; set; }
        public DateTime OpenTime { get; set; }
        public bool IsOpen { get; set; } = true;
    }
}
