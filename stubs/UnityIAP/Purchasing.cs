// Stand-in for Unity IAP (UnityEngine.Purchasing), written for this repository from what the client
// calls. There is no store and nothing is ever paid for. Initialize succeeds on the next frame with
// the configured products (available, price 0, no currency code), or fails with NoProductsAvailable
// when none was added. InitiatePurchase answers on the next frame with OnPurchaseFailed
// (PaymentDeclined): no purchase completes and no receipt is issued. Only a test can change that,
// through UnityPurchasing.testPurchaseReceipt; nothing in the program sets it. Answers come from a
// hidden driver's Update (see PurchasingDriver), on the main thread, as the store's would.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	public enum ProductType
	{
		Consumable,
	}

	public enum InitializationFailureReason
	{
		NoProductsAvailable,
	}

	public enum PurchaseFailureReason
	{
		ProductUnavailable,
		PaymentDeclined,
	}

	public enum PurchaseProcessingResult
	{
		Complete,
		Pending,
	}

	public interface IStoreListener
	{
		void OnInitialized(IStoreController controller, IExtensionProvider extensions);

		void OnInitializeFailed(InitializationFailureReason error);

		PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);

		void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
	}

	public interface IStoreController
	{
		ProductCollection products { get; }

		void InitiatePurchase(Product product, string payload);

		void ConfirmPendingPurchase(Product product);
	}

	public interface IStoreExtension
	{
	}

	public interface IExtensionProvider
	{
		T GetExtension<T>() where T : IStoreExtension;
	}

	public interface IAppleExtensions : IStoreExtension
	{
		void RestoreTransactions(Action<bool> callback);
	}

	public class ProductDefinition
	{
		internal ProductDefinition(string id) { storeSpecificId = id; }

		public string storeSpecificId { get; private set; }
	}

	public class ProductMetadata
	{
		public decimal localizedPrice { get; internal set; }

		public string isoCurrencyCode { get; internal set; }
	}

	public class Product
	{
		internal readonly string m_id;

		internal Product(string id)
		{
			m_id = id;
			definition = new ProductDefinition(id);
			metadata = new ProductMetadata { localizedPrice = 0m, isoCurrencyCode = "" };
			availableToPurchase = true;
		}

		public ProductDefinition definition { get; private set; }

		public ProductMetadata metadata { get; private set; }

		public bool availableToPurchase { get; private set; }

		/// <summary>Null: no purchase has completed (unless a test's testPurchaseReceipt issued one).</summary>
		public string receipt { get; internal set; }
	}

	public class ProductCollection
	{
		readonly Dictionary<string, Product> m_byId = new Dictionary<string, Product>();

		internal void Add(Product product) { m_byId[product.m_id] = product; }

		internal int Count { get { return m_byId.Count; } }

		/// <summary>The product with that id, or null.</summary>
		public Product WithID(string id)
		{
			Product product;
			return id != null && m_byId.TryGetValue(id, out product) ? product : null;
		}
	}

	public class PurchaseEventArgs
	{
		internal PurchaseEventArgs(Product product) { purchasedProduct = product; }

		public Product purchasedProduct { get; private set; }
	}

	public class StandardPurchasingModule
	{
		static readonly StandardPurchasingModule s_instance = new StandardPurchasingModule();

		StandardPurchasingModule() { }

		public static StandardPurchasingModule Instance() { return s_instance; }
	}

	public class ConfigurationBuilder
	{
		internal readonly List<KeyValuePair<string, ProductType>> m_products = new List<KeyValuePair<string, ProductType>>();

		ConfigurationBuilder() { }

		public static ConfigurationBuilder Instance(StandardPurchasingModule module) { return new ConfigurationBuilder(); }

		/// <summary>Adds a product (adding an id again replaces it).</summary>
		public ConfigurationBuilder AddProduct(string id, ProductType type)
		{
			m_products.RemoveAll(p => p.Key == id);
			m_products.Add(new KeyValuePair<string, ProductType>(id, type));
			return this;
		}
	}

	public static class UnityPurchasing
	{
		/// <summary>
		/// Stand-in API (not part of Unity IAP), for tests only; nothing in the program sets it. While
		/// null, every purchase fails with PaymentDeclined. When set, InitiatePurchase asks it for the
		/// product's receipt: a non-null receipt completes the purchase (the product gets the receipt
		/// and the listener's ProcessPurchase is called), null fails it with PaymentDeclined.
		/// </summary>
		public static Func<Product, string> testPurchaseReceipt;

		/// <summary>
		/// On the next frame: listener.OnInitialized with a store holding the builder's products, or
		/// OnInitializeFailed(NoProductsAvailable) when the builder has none.
		/// </summary>
		public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
		{
			var store = new StandInStore(listener);
			foreach (var p in builder.m_products)
				store.products.Add(new Product(p.Key));
			PurchasingDriver.Post(() =>
			{
				if (store.products.Count == 0)
					listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
				else
					listener.OnInitialized(store, store);
			});
		}
	}

	/// <summary>The store handed to OnInitialized: its controller and its extensions.</summary>
	internal sealed class StandInStore : IStoreController, IExtensionProvider, IAppleExtensions
	{
		readonly IStoreListener m_listener;
		readonly ProductCollection m_products = new ProductCollection();

		internal StandInStore(IStoreListener listener) { m_listener = listener; }

		public ProductCollection products { get { return m_products; } }

		/// <summary>On the next frame, OnPurchaseFailed (or, with a test's receipt, ProcessPurchase).</summary>
		public void InitiatePurchase(Product product, string payload)
		{
			PurchasingDriver.Post(() =>
			{
				if (product == null || m_products.WithID(product.m_id) != product)
				{
					m_listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable);
					return;
				}
				var hook = UnityPurchasing.testPurchaseReceipt;
				var receipt = hook != null ? hook(product) : null;
				if (receipt == null)
				{
					m_listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
					return;
				}
				product.receipt = receipt;
				m_listener.ProcessPurchase(new PurchaseEventArgs(product));
			});
		}

		/// <summary>Nothing to close: the stand-in keeps no transactions.</summary>
		public void ConfirmPendingPurchase(Product product) { }

		public T GetExtension<T>() where T : IStoreExtension { return this is T ? (T)(object)this : default(T); }

		/// <summary>Nothing is restored: on the next frame the callback gets false.</summary>
		public void RestoreTransactions(Action<bool> callback)
		{
			if (callback != null)
				PurchasingDriver.Post(() => callback(false));
		}
	}
}
