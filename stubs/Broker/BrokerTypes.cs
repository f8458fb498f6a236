// Stand-in for the host program's (the broker's) types, which no registry serves. Only the members
// that EasyUploaderClient uses are here; the host hands the real ones in.
namespace Broker.BrokerTypes
{
    using System;
    using System.Collections.Generic;

    public class IdNamePair
    {
        public IdNamePair(string id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public string id { get; set; }
        public string name { get; set; }
    }

    public class CommandResult
    {
        public long id { get; set; }
        public bool success { get; set; }
        public string message { get; set; }
    }

    public class CommandResults
    {
        public List<CommandResult> Results { get; set; } = new List<CommandResult>();
    }

    public class LineError
    {
        public long id { get; set; }
        public string error { get; set; }
        public Exception inner_exception { get; set; }
    }

    public class GetOrderStatusesCommandResult
    {
        public List<IdNamePair> Statuses { get; set; } = new List<IdNamePair>();
    }

    public class GetShippingMethodsCommandResult
    {
        public List<IdNamePair> ShippingMethods { get; set; } = new List<IdNamePair>();
    }

    public class GetPaymentMethodsCommandResult
    {
        public List<IdNamePair> Payments { get; set; } = new List<IdNamePair>();
    }

    public class Category
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class GetCategoriesCommandResult
    {
        public List<Category> Categories { get; set; } = new List<Category>();
    }

    public class OrderListItem
    {
        public int id { get; set; }
        public DateTime date { get; set; }
        public decimal total { get; set; }
        public string currency { get; set; }
        public string customer_name { get; set; }
        public string document { get; set; }
        public bool imported { get; set; }
        public string notes { get; set; }
        public IdNamePair Status { get; set; }
        public System.Drawing.Color? color_marker_rgb { get; set; }
    }

    public class GetOrderListCommandResult
    {
        public List<OrderListItem> Orders { get; set; } = new List<OrderListItem>();
    }

    public class Price
    {
        public decimal price_gross { get; set; }
        public decimal price_net { get; set; }
        public decimal vat_rate { get; set; }
        public string currency { get; set; }

        public void FromGrossToNet(int decimals)
        {
            price_net = Math.Round(price_gross / (1 + vat_rate / 100), decimals);
        }
    }

    public class Customer
    {
        public string id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public string address { get; set; }
        public string postcode { get; set; }
        public string city { get; set; }
        public string country_iso_code { get; set; }
        public string vat_id { get; set; }

        /// <summary>
        /// Only the name, address and VAT id count: the symbol, id, e-mail, phone and country are
        /// copied from the buyer into every customer.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(first_name) && string.IsNullOrWhiteSpace(last_name)
                && string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(postcode) && string.IsNullOrWhiteSpace(city)
                && string.IsNullOrWhiteSpace(vat_id);
        }
    }

    public class OrderPosition
    {
        public enum PositionType
        {
            Product = 0,
            Shipment = 1,
            Fee = 2
        }

        public long? remote_id { get; set; }
        public long? remote_line_id { get; set; }
        public PositionType type { get; set; }
        public string name { get; set; }
        public string symbol { get; set; }
        public string notes { get; set; }
        public decimal quantity { get; set; }
        public Price Price { get; set; }
    }

    public class Order
    {
        public long id { get; set; }
        public string sub_id { get; set; }
        public string payment_id { get; set; }
        public Dictionary<string, object> ExtendedProperties { get; set; }
        public IdNamePair Status { get; set; }
        public decimal total { get; set; }
        public string notes { get; set; }
        public DateTime date { get; set; }
        public string payment_method { get; set; }
        public string shop_notes { get; set; }
        public string tracking_number { get; set; }
        public string pickup_point { get; set; }
        public string currency { get; set; }
        public bool want_invoice { get; set; }
        public Customer CustomerPayment { get; set; }
        public Customer CustomerShipping { get; set; }
        public List<OrderPosition> Positions { get; set; } = new List<OrderPosition>();
    }

    public class GetOrdersCommandResult
    {
        public List<Order> Orders { get; set; } = new List<Order>();
        public List<LineError> Errors { get; set; } = new List<LineError>();
    }

    public class Product
    {
        public long? local_id { get; set; }
        public long? id { get; set; }
        public string symbol { get; set; }
        public string name { get; set; }
        public string ean { get; set; }
        public string description { get; set; }
        public string category { get; set; }
        public string url { get; set; }
        public decimal? quantity { get; set; }
        public decimal? weight { get; set; }
        public Price Price { get; set; }
        public List<int> categories { get; set; }
        public List<byte[]> images { get; set; }
    }

    public class GetProductsCommandResult
    {
        public List<Product> Products { get; set; } = new List<Product>();
        public List<LineError> Errors { get; set; } = new List<LineError>();
    }

    public class ProductListItem
    {
        public long id { get; set; }
        public string name { get; set; }
        public string symbol { get; set; }
    }

    public class GetProductsListCommandResult
    {
        public List<ProductListItem> ProductListItem { get; set; } = new List<ProductListItem>();
    }

    public class ProductSymbolAssignment
    {
        public long PositionID { get; set; }
        public string Symbol { get; set; }
    }

    public class OrderStatusFlag
    {
        public long order_id { get; set; }
        public string status { get; set; }
        public string document_number { get; set; }
    }

    public class OrderImportFlag
    {
        public long order_id { get; set; }
        public string notes1 { get; set; }
    }
}
