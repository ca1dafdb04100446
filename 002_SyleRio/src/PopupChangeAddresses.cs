/*
 * Edits a billing or shipping address and hands the result to Billing.SubmitUpdateAddresses.
 * ShowPopup must run first: it records the address type that Submit reads later, fills the fields
 * and builds the country list from CountryHelper. It then shows a state dropdown for Canada and
 * the United States, or a free-text field otherwise. OnCountryChanged keeps that choice in step
 * when another country is picked. Submit validates the fields, saves country and state as codes,
 * and closes the popup only after a successful update.
 */
using Sentry;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Responsible for updating user billing and contact info
/// </summary>
public class PopupChangeAddresses : PopupManager
{
    [Header("UI")]
    public GameObject Addr_Loader;
    public TextMeshProUGUI Addr_Title;
    public InputField Addr_CompanyName;
    public InputField Addr_ContactName;
    public InputField Addr_Telephone;
    public InputField Addr_Line1;
    public InputField Addr_Line2;
    public DropdownPlaceholder Addr_Country;
    public DropdownPlaceholder Addr_State;
    public InputField Addr_StateInput;
    public InputField Addr_City;
    public InputField Addr_PostalCode;
    public Toggle Addr_SameAs;
    public TextMeshProUGUI Addr_SameAsLabel;
    public GameObject ContactAndPhoneRow;

    public Billing Billing;

    /// <summary>
    /// Set by ShowPopup. It decides the title, the same-as label, whether the contact and telephone
    /// row is shown, and whether Submit requires those two fields.
    /// </summary>
    private AddressType ChangeType;

    public override void Start()
    {
        base.Start();
    }
    public void ShowPopup(AddressType type, InvoiceAddress address, bool isBillingSameAsShipping)
    {
        ChangeType = type;
        Addr_Title.text = type == AddressType.Billing ? "Billing Address" : "Shipping Address";
        Addr_SameAsLabel.text = type == AddressType.Billing ? "Same as my Shipping Address" : "Same as my Billing Address";

        // data
        Addr_CompanyName.text = address.CompanyName?.Trim();
        Addr_ContactName.text = address.ContactName?.Trim();
        Addr_Telephone.text = address.Telephone?.Trim();
        Addr_Line1.text = address.Line1?.Trim();
        Addr_Line2.text = address.Line2?.Trim();
        Addr_City.text = address.City?.Trim();
        Addr_PostalCode.text = address.Code?.Trim();
        Addr_SameAs.isOn = isBillingSameAsShipping;

        // lists
        ContactAndPhoneRow.SetActive(type != AddressType.Billing);
        
        // remove previous events
        Addr_Country.onValueChanged.RemoveAllListeners();

        // states and countries
        string currentCountry = address.Country?.Trim();
        // Submit saves the country code: a stored code is read as its country's name.
        currentCountry = Utils.CountryHelper.GetCountryByCode(currentCountry)?.CountryName ?? currentCountry;
        // The country listener was removed above and is attached again only at the end. Rebuilding
        // and selecting the dropdown here therefore does not reach OnCountryChanged, which would
        // refill the states and drop the stored one.
        Addr_Country.options.Clear();
        List<DropdownPlaceholder.OptionData> items = new List<DropdownPlaceholder.OptionData>();
        int i = 0;
        // Stays 0 when no name matches, so a missing or unknown country selects the first entry of
        // CountryHelper's list.
        int index = 0;
        // Options follow the order of Data.Country, which lets OnCountryChanged and Submit turn
        // the dropdown index back into a country.
        foreach (var country in Utils.CountryHelper.Data.Country)
        {
            items.Add(new DropdownPlaceholder.OptionData(country.CountryName));
            if (country.CountryName == currentCountry)
            {
                index = i;
            }
            i++;
        }
        Addr_Country.options = items;

        // select current country
        Addr_Country.value = index;
        // The state dropdown is the default; the branch below switches to the text field for
        // countries without a state list.
        Addr_State.gameObject.SetActive(true);
        Addr_StateInput.gameObject.SetActive(false);

        // Matched by country name here (a stored code was turned into its name above), while
        // OnCountryChanged and Submit use country codes.
        if (currentCountry == "Canada")
        {
            FillStates(Utils.CountryHelper.Data.CAStates, address.State?.Trim());
        }
        else if (currentCountry == "United States")
        {
            FillStates(Utils.CountryHelper.Data.USStates, address.State?.Trim());
        }
        else
        {
            Addr_State.gameObject.SetActive(false);
            Addr_StateInput.gameObject.SetActive(true);
            // For any other country the stored state is shown as free text.
            Addr_StateInput.text = address.State?.Trim();
        }

        Addr_Country.onValueChanged.AddListener(OnCountryChanged);

        base.ShowPopup(); // do it in the end, dropdown is not show if it's the first time
        // Runs after base.ShowPopup and also hides the loader.
        ResetFields();
    }

    private void OnCountryChanged(int value)
    {
        // value indexes Data.Country directly, which holds because the options were built from
        // that list in the same order.
        Utils.Country selectedCountry = Utils.CountryHelper.Data.Country[value];

        if(selectedCountry.CountryCode == "US")
        {
            Addr_State.gameObject.SetActive(true);
            Addr_StateInput.gameObject.SetActive(false);

            FillStates(Utils.CountryHelper.Data.USStates);

            return;
        }

        if (selectedCountry.CountryCode == "CA")
        {
            Addr_State.gameObject.SetActive(true);
            Addr_StateInput.gameObject.SetActive(false);

            FillStates(Utils.CountryHelper.Data.CAStates);

            return;
        }

        // Any other country switches to the free-text field, which keeps whatever text it already
        // held.
        Addr_State.gameObject.SetActive(false);
        Addr_StateInput.gameObject.SetActive(true);
    }

    /// <summary>
    /// Selects the first state when selectedState is empty or not found. It is matched by name or
    /// by the code that Submit saves.
    /// </summary>
    private void FillStates(List<Utils.State> states, string selectedState = "")
    {
        Addr_State.options.Clear();
        List<DropdownPlaceholder.OptionData> items = new List<DropdownPlaceholder.OptionData>();
        int ind = 0;
        int i = 0;
        // When several states match, the last one wins because ind is overwritten on each hit. For
        // states A, B and C, with selectedState equal to B's code, ind becomes 1.
        foreach (var state in states)
        {
            if (state.StateName == selectedState || state.StateCode == selectedState)
            {
                ind = i;
            }
            items.Add(new DropdownPlaceholder.OptionData(state.StateName));
            i++;
        }
        Addr_State.options = items;
        Addr_State.value = ind;
    }

    public override void Submit()
    {
        // The state comes from the text field when it is visible. Otherwise it comes from the
        // dropdown index into the Canadian list for CA and the US list for every other country,
        // which relies on the dropdown being shown only for those two.
        var c = Utils.CountryHelper.Data.Country[Addr_Country.value];

        string state = Addr_StateInput.text;
        if (!Addr_StateInput.gameObject.activeSelf)
        {
            if (c.CountryCode == "CA")
            {
                state = Utils.CountryHelper.Data.CAStates[Addr_State.value].StateCode;
            }
            else
            {
                state = Utils.CountryHelper.Data.USStates[Addr_State.value].StateCode;
            }
        }

        // Every field is trimmed, and country and state are stored as codes, which ShowPopup and
        // FillStates turn back into names when the popup opens again.
        var updatedAddress = new InvoiceAddress
        {
            CompanyName = Addr_CompanyName.text.Trim(),
            ContactName = Addr_ContactName.text.Trim(),
            Telephone = Addr_Telephone.text.Trim(),
            Line1 = Addr_Line1.text.Trim(),
            Line2 = Addr_Line2.text.Trim(),
            Country = c.CountryCode.Trim(),
            State = state.Trim(),
            City = Addr_City.text.Trim(),
            Code = Addr_PostalCode.text.Trim()
        };

        // Checks run in order and only the first failure is reported. Contact name and telephone
        // are required only for shipping, while company, second line and state may be empty.
        string errorMessage = "";

        if(ChangeType == AddressType.Shipping && string.IsNullOrWhiteSpace(updatedAddress.ContactName))
        {
            errorMessage = "Please enter a contact name";
        }
        else if (ChangeType == AddressType.Shipping && string.IsNullOrWhiteSpace(updatedAddress.Telephone))
        {
            errorMessage = "Please enter a telephone number";
        }
        else if (string.IsNullOrWhiteSpace(updatedAddress.Line1))
        {
            errorMessage = "Please enter an address line";
        }
        else if (string.IsNullOrWhiteSpace(updatedAddress.City))
        {
            errorMessage = "Please enter a city";
        }
        else if (string.IsNullOrWhiteSpace(updatedAddress.Code))
        {
            errorMessage = "Please enter a postal code";
        }

        if(errorMessage != "")
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, errorMessage);
            // Runs the base post-submit step but leaves the popup open so the field can be
            // corrected.
            PostSubmit(false);
            return;
        }

        Addr_Loader.SetActive(true);
        if(Billing != null)
        {
            // The loader stays on until Billing answers; the popup closes only when the update
            // succeeds.
            Billing.SubmitUpdateAddresses(ChangeType, updatedAddress, Addr_SameAs.isOn, (bool isSuccess) =>
            {
                Addr_Loader.SetActive(false);
                PostSubmit(isSuccess);
            });
        }
    }

    private void PostSubmit(bool isSuccess)
    {
        PostSubmit();

        if (isSuccess)
        {
            CancelFlow(true);
        }
    }

    public override void ResetFields()
    {
        base.ResetFields();
        Addr_Loader.SetActive(false);
    }
}
