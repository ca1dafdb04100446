/*
 * Defines the shape of an invoice-list response: an envelope with Result and Message wraps
 * InvoiceListData, which holds the invoices, the shipping and billing addresses and the tax
 * numbers. Each invoice carries its line items and taxes as arrays. The classes hold data only and
 * use [Serializable] public fields, so each field name must match the key it is read from.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

[Serializable]
public class InvoiceList
{
    public InvoiceListData Data;
    public string Result;
    public string Message;
}

[Serializable]
public class InvoiceListData
{
    public InvoiceListInfo[] List;

    public InvoiceAddress ShippingAddress;
    public InvoiceAddress BillingAddress;
    public bool IsBillingSameAsShipping;
    public TaxNumbers TaxNumbers;
}

[Serializable]
public class InvoiceListInfo
{
    public string InvoiceNumber;
    public string InvoiceDate;
    public float InvoiceSubtotal;
    public float InvoiceAmount;
    public string InvoiceCurrency;
    public InvoiceItem[] Items;

    public InvoiceTax[] Taxes;
}

[Serializable]
public class InvoiceAddress
{
    public string City;
    public string Code;
    public string CompanyName;
    public string ContactName;
    public string Country;
    public string Line1;
    public string Line2;
    public string State;
    public string Telephone;
}

[Serializable]
public class InvoiceItem
{
    public string Type;
    public int Frequency;
    public string Name;
    public float BaseAmount;
    public float Discount;
    public string DiscountType;
    /// <summary>
    /// NbOfUsers is text, while Frequency on the same item is an int.
    /// </summary>
    public string NbOfUsers;
}

[Serializable]
public class InvoiceTax
{
    public string Name;
    /// <summary>
    /// Rate is a double, while Value and the invoice amounts are floats.
    /// </summary>
    public double Rate;
    public float Value;
}

[Serializable]
public class TaxNumbers
{
    public string GST;
    public string HST;
    public string PST;
}
