/*
 * Plain data for one HID device's path, ids, strings and usage values; next stays a raw IntPtr.
 */
using UnityEngine;
using System;
using HoloPlay;

struct hid_device_info
{
  public string path;
  public UInt16 vendor_id;
  public UInt16 product_id;
  public string serial_number;
  public UInt16 release_number;
  public string manufacturer_string;
  public string product_string;
  public UInt16 usage_page;
  public UInt16 usage;
  public int interface_number;
  public IntPtr next;
}
