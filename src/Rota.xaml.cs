/*
 * Builds a day rota page that shows, in 15-minute slots, each employee's or each client's calls,
 * and colours each slot by whether clock-ins and clock-outs match the call. Refresh asks the
 * server for today's rota for the selected areas, and HandleReturn parses the returned ROTA XML
 * into client and employee records. Clock entries are paired with calls in HandleReturn, which
 * then redraws both grids for the current m_nMode. Every answer arms a five-minute timer that
 * calls Refresh again, so the page keeps polling while it is shown. The two tap handlers set the
 * mode before they refresh.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace Client_View
{
	public partial class Rota : ContentPage
	{
		/// <summary>
		/// A CLIENT element of the answer: its id, telephone and calls. hasCalls is "0" when the
		/// CALLS element has no children, "1" when it has some, and "2" when a call touches the
		/// five slots around now.
		/// </summary>
		class ClientRecord
		{
			public int clientid = 0;
			public string szClient = "";
			public List<ClientCall> cc = new List<ClientCall>();
			/// <summary>
			/// Kept as a string so that CompareTo orders records "2", "1", "0" when they are sorted
			/// for display.
			/// </summary>
			public string hasCalls = "0";
			public string szTelephone = "";
		}
		/// <summary>
		/// Holds the same data for an EMPLOYEE element as a client record does, with a mobile
		/// number added.
		/// </summary>
		class EmployeeRecord
		{
			public int employeeid = 0;
			public string szEmployee = "";
			public List<EmployeeCall> cc = new List<EmployeeCall>();
			public string hasCalls = "0";
			public string szTelephone = "";
			public string szMobile = "";
		}
		/// <summary>
		/// One scheduled visit as seen from the client side. arrive and leave are minutes since
		/// midnight, which HandleReturn divides by 15 to get a slot index.
		/// </summary>
		class ClientCall
		{
			public int arrive = 0;
			public int leave = 0;
			public string szEmployee = "";
			public int employeeid = 0;
			public string dtSt = "";
			public string dtEn = "";
			/// <summary>
			/// 1 means scheduled with no clock matched, 4 means a clock fell within 60 minutes of
			/// the call, and 5 means within 120. GetStateColor turns 1 into 2 or 3 only at draw
			/// time.
			/// </summary>
			public int nState = 0;
			/// <summary>
			/// Holds the matched clock time as text. Empty means no In or Out clock has been paired
			/// with this call yet.
			/// </summary>
			public string dtIn = "";
			public string dtOut = "";
			public string szTelephone = "";
			public string szMobile = "";
		}
		/// <summary>
		/// The employee-side view of a visit. Clocks are matched to it by the client id.
		/// </summary>
		class EmployeeCall
		{
			public int arrive = 0;
			public int leave = 0;
			public string szClient = "";
			public int clientid = 0;
			public string dtSt = "";
			public string dtEn = "";
			public int nState = 0;
			public string dtIn = "";
			public string dtOut = "";
			public string szTelephone = "";
		}
		/// <summary>
		/// Selects the view: 0 draws employee rows and 1 draws client rows. HandleReturn reads it
		/// when the answer arrives, not when the request is sent.
		/// </summary>
		int m_nMode;
		/// <summary>
		/// Counts the refresh timers started; only the latest one refreshes.
		/// </summary>
		int m_nTimer;

		/// <summary>
		/// Starts in the employee view and sends the first request at once.
		/// </summary>
		public  Rota()
		{
			InitializeComponent();
			m_nMode = 0;
			Refresh();
		}
		/// <summary>
		/// Turns the selected areas into a quoted list for the server. For example, A and B give
		/// 'A','B': each value is wrapped in quotes with a trailing comma, and the last comma is
		/// then removed. With no areas szArea stays empty. The date sent is today at 00:00:00.
		/// </summary>
		private void Refresh()
		{
			string szArea = "";
			foreach( string szS in MainPage.mp.selectedAreas )
			{
				szArea = szArea + "'"+szS + "',";
			}
			if( szArea.Length > 0 )
				szArea = szArea.Substring(0, szArea.Length -1 );
			// HandleReturn is passed as the callback, so it receives the server's reply.
			MainPage.mp.CallServerFunctionRetry("W8RotaClientEmployeeFromTo?from=" + DateTime.Today.ToString("yyyy-MM-dd HH:mm:ss") + "&szArea="+szArea, false, HandleReturn, true);
		}
		/// <summary>
		/// Returns 0 for null, empty or unparseable text, so a missing or bad attribute reads as 0
		/// and does not throw.
		/// </summary>
		public int Int32Parse(string szIn)
		{
			if (szIn == null)
				return 0;
			if (szIn == "")
				return 0;
			try
			{
				return Int32.Parse(szIn);
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// Picks the slot colour for a call state. min is the call's start in minutes since
		/// midnight. An unclocked call (state 1) turns red once its start is more than 60 minutes
		/// past, and orange once it is more than 20 past. For example, at 10:00 (now = 600) a call
		/// at 09:30 has 570 &lt; 580, so it shows orange. Unknown states show white.
		/// </summary>
		Color GetStateColor(int nState,int min)
		{
			var dt = DateTime.Now;
			int now = (dt.Hour *60)+dt.Minute;
			if (min < now - 60 && nState == 1)
				nState = 3;
			else if (min < now - 20 && nState == 1)
				nState = 2;
			if (nState == 0) return Color.White;
			if (nState == 1) return Color.Yellow;
			if (nState == 2) return Color.Orange;
			if (nState == 3) return Color.Red;
			if (nState == 4) return Color.Green;
			if (nState == 5) return Color.Aqua;
			return Color.White;
		}
		/// <summary>
		/// Parses the rota answer and rebuilds both grids. It always ends by arming the next
		/// refresh, even when szIn is null or has no closing ROTA tag, and in those cases it draws
		/// nothing. It always returns true.
		/// </summary>
		public bool HandleReturn( string szIn )
		{
			if (szIn != null)
			{
				// One recognizer is shared by every MyLabel slot. A tap shows that label's Tag
				// text in an alert.
				var tgr = new TapGestureRecognizer();
				tgr.Tapped += (s, e) => {
					var label = (MyLabel)s;
					DisplayAlert("Call Information", label.Tag, "Close");
				};

				int nEnd = szIn.IndexOf("</ROTA>");
				if (nEnd != -1)
				{
					// Drops anything after the closing tag; 7 is the length of "</ROTA>" itself.
					szIn = szIn.Substring(0, nEnd + 7);
					List<ClientRecord> cr = new List<ClientRecord>();
					var dt = DateTime.Now;
					int now = (dt.Hour * 60) + dt.Minute;
					// now becomes the index of the current quarter-hour slot, from 0 to 95. At
					// 10:07 it is 607 / 15 = 40.
					now = now / 15;

					// Takes the children of the first top-level element. The CLIENT elements are
					// read in this pass and the EMPLOYEE elements in the later one.
					XElement xmlTree = XDocument.Parse(szIn).Elements().ElementAt(0);
					var x = xmlTree.Elements();
					foreach (var d in x)
					{
						if (d.Name == "CLIENT")
						{
							ClientRecord rc = new ClientRecord();
							rc.szClient = d.Value;
							rc.cc.Clear();
							foreach( var a in d.Attributes() )
							{
								if (a.Name == "CLIENTID")
									rc.clientid = Int32Parse(a.Value);
								if (a.Name == "TELEPHONE")
									rc.szTelephone = a.Value;
							}
							foreach (var a in d.Elements() )
							{
								if (a.Name == "CALLS" )
								{
									if (a.Elements().Count() > 0)
										rc.hasCalls = "1";
									foreach (var a2 in a.Elements())
									{
										if (a2.Name == "CALL" )
										{
											int pos_s = 0;
											int pos_e = 0;
											ClientCall cc = new ClientCall();
											foreach (var a3 in a2.Attributes())
											{
												if (a3.Name == "CALLSTART")
													cc.dtSt = a3.Value;
												if (a3.Name == "CALLPOSSTART")
													pos_s = Int32Parse(a3.Value);
												if (a3.Name == "CALLEND")
													cc.dtEn = a3.Value;
												if (a3.Name == "CALLPOSEND")
													pos_e = Int32Parse(a3.Value);
												if (a3.Name == "EMPLOYEEID")
													cc.employeeid = Int32Parse(a3.Value);
												if (a3.Name == "EMPLOYEE")
													cc.szEmployee = a3.Value;
												if (a3.Name == "TELEPHONE")
													cc.szTelephone  = a3.Value;
												if (a3.Name == "MOBILE")
													cc.szMobile = a3.Value;
											}
											cc.arrive = pos_s;
											cc.leave = pos_e;
											cc.nState = 1;
											rc.cc.Add(cc);
											// A call counts as current when it spans any of slots
											// now-2 to now+2. For example, with now = 40, a call
											// from 600 to 660 gives 44 >= 38 and 40 <= 42, so it
											// counts.
											if (pos_e / 15 >= now-2 && pos_s/15 <= now+2 )
												rc.hasCalls = "2";
										}
									}
								}
							}
							foreach (var a in d.Elements())
							{
								if (a.Name == "CLOCKS")
								{
									// z is a snapshot list, so removing a clock from the XML tree
									// does not shift its entries.
									var z = a.Elements().ToList();
									for(int zx=0;zx<z.Count;zx++)
                                    {
										var z2 = z[zx];
										if (z2.Name == "CLOCK" )
										{
											int pos_s = 0;
											int pos_e = 0;
											string szTime = "";
											string szDir = "";
											foreach (var a2 in z2.Attributes())
											{
												if (a2.Name == "CALLSTART")
													szTime = a2.Value;
												if (a2.Name == "CALLPOSSTART")
													pos_s = Int32Parse(a2.Value);
												// Here pos_e holds the clock's employee id, not an
												// end position; it is compared with each call's
												// employeeid.
												if (a2.Name == "EMPLOYEEID")
													pos_e = Int32Parse(a2.Value);
												if (a2.Name == "DIRECTION" )
													szDir = a2.Value;
											}
											// Calls are tried in list order, so the first call
											// that has a free In or Out slot and fits the time
											// window takes the clock.
											foreach( ClientCall cc in rc.cc )
											{
												if (szDir == "In" || szDir == "Undefined" )
												{
													if (cc.dtIn == "")
													{
														// The 60-minute window is tested first, so a clock
														// near the call gets state 4. Only a clock that
														// misses it but lies within 120 minutes gets state
														// 5.
														if ((cc.employeeid == pos_e) && (pos_s >= cc.arrive - 60) && (pos_s <= cc.leave + 60))
														{
															// A matched clock is removed from the tree, which
															// clears its Parent. It can therefore fill only one
															// In or Out slot in total, even when its direction
															// is Undefined.
															if (z2.Parent != null)
															{
																cc.dtIn = szTime;
																cc.nState = 4;
																z2.Remove();
																// The decrement makes the loop visit the same
																// snapshot entry again. It now has no parent, so it
																// matches nothing and the loop moves on.
																zx--;
															}
														}
														else if ((cc.employeeid == pos_e) && (pos_s >= cc.arrive - 120) && (pos_s <= cc.leave + 120))
														{
															if (z2.Parent != null)
															{
																cc.dtIn = szTime;
																cc.nState = 5;
																z2.Remove();
																zx--;
															}
														}

													}
												}
												if (szDir == "Out" || szDir == "Undefined" )
												{
													if (cc.dtOut == "")
													{
														if ((cc.employeeid == pos_e) && (pos_s >= cc.arrive - 60) && (pos_s <= cc.leave + 60))
														{
															if (z2.Parent != null)
															{
																cc.dtOut = szTime;
																cc.nState = 4;
																z2.Remove();
																zx--;
															}
														}
														else if ((cc.employeeid == pos_e) && (pos_s >= cc.arrive - 120) && (pos_s <= cc.leave + 120))
														{
															if (z2.Parent != null)
															{
																cc.dtOut = szTime;
																cc.nState = 5;
																z2.Remove();
																zx--;
															}
														}
													}
												}
											}
										}
									}
								}
							}
							cr.Add(rc);
						}
					}

					// Builds employee records in the same way as client records, but swaps the
					// roles: calls carry client details, and clocks match on CLIENTID.
					List<EmployeeRecord> er = new List<EmployeeRecord>();
					foreach (var d in x)
					{
						if (d.Name == "EMPLOYEE")
						{
							EmployeeRecord rc = new EmployeeRecord();
							rc.szEmployee = d.Value;
							rc.cc.Clear();
							foreach (var a in d.Attributes())
							{
								if (a.Name == "EMPLOYEEID")
									rc.employeeid = Int32Parse(a.Value);
								if (a.Name == "TELEPHONE")
									rc.szTelephone = a.Value;
								if (a.Name == "MOBILE")
									rc.szMobile = a.Value;
							}
							foreach (var a in d.Elements())
							{
								if (a.Name == "CALLS")
								{
									if (a.Elements().Count() > 0)
										rc.hasCalls = "1";
									foreach (var a2 in a.Elements())
									{
										if (a2.Name == "CALL")
										{
											int pos_s = 0;
											int pos_e = 0;
											EmployeeCall cc = new EmployeeCall();
											foreach (var a3 in a2.Attributes())
											{
												if (a3.Name == "CALLSTART")
													cc.dtSt = a3.Value;
												if (a3.Name == "CALLPOSSTART")
													pos_s = Int32Parse(a3.Value);
												if (a3.Name == "CALLEND")
													cc.dtEn = a3.Value;
												if (a3.Name == "CALLPOSEND")
													pos_e = Int32Parse(a3.Value);
												if (a3.Name == "CLIENTID")
													cc.clientid = Int32Parse(a3.Value);
												if (a3.Name == "CLIENT")
													cc.szClient = a3.Value;
												if (a3.Name == "TELEPHONE")
													cc.szTelephone = a3.Value;
											}
											cc.arrive = pos_s;
											cc.leave = pos_e;
											cc.nState = 1;
											rc.cc.Add(cc);
											if (pos_e / 15 >= now - 2 && pos_s / 15 <= now + 2)
												rc.hasCalls = "2";
										}
									}
								}
							}
							foreach (var a in d.Elements())
							{
								if (a.Name == "CLOCKS")
								{
									var z = a.Elements().ToList();
									for (int zx = 0; zx < z.Count; zx++)
									{
										var z2 = z[zx];
										if (z2.Name == "CLOCK")
										{
											int pos_s = 0;
											int pos_e = 0;
											string szTime = "";
											string szDir = "";
											foreach (var a2 in z2.Attributes())
											{
												if (a2.Name == "CALLSTART")
													szTime = a2.Value;
												if (a2.Name == "CALLPOSSTART")
													pos_s = Int32Parse(a2.Value);
												// pos_e holds the clock's client id in this pass.
												if (a2.Name == "CLIENTID")
													pos_e = Int32Parse(a2.Value);
												if (a2.Name == "DIRECTION")
													szDir = a2.Value;
											}
											foreach (EmployeeCall cc in rc.cc)
											{
												if (szDir == "In" || szDir == "Undefined" )
												{
													if (cc.dtIn == "")
													{
														if ((cc.clientid == pos_e) && (pos_s >= cc.arrive - 60) && (pos_s <= cc.leave + 60))
														{
															if (z2.Parent != null)
															{
																cc.dtIn = szTime;
																cc.nState = 4;
																z2.Remove();
																zx--;
															}
														}
														else if ((cc.clientid == pos_e) && (pos_s >= cc.arrive - 120) && (pos_s <= cc.leave + 120))
														{
															if (z2.Parent != null)
															{
																cc.dtIn = szTime;
																cc.nState = 5;
																z2.Remove();
																zx--;
															}
														}
													}
												}
												if (szDir == "Out" || szDir == "Undefined" )
												{
													if (cc.dtOut == "")
													{
														if ((cc.clientid == pos_e) && (pos_s >= cc.arrive - 60) && (pos_s <= cc.leave + 60))
														{
															if (z2.Parent != null)
															{
																cc.dtOut = szTime;
																cc.nState = 4;
																z2.Remove();
																zx--;
															}
														}
														else if ((cc.clientid == pos_e) && (pos_s >= cc.arrive - 120) && (pos_s <= cc.leave + 120))
														{
															if (z2.Parent != null)
															{
																cc.dtOut = szTime;
																cc.nState = 5;
																z2.Remove();
																zx--;
															}
														}
													}
												}
											}
										}
									}
								}
							}
							er.Add(rc);
						}
					}

					// stackF holds the timeline rows and goes into viewInner2. stack holds the
					// name column and goes into viewInner1, one 20-high label per timeline row, so
					// the two line up.
					StackLayout stackF = new StackLayout();
					stackF.Margin = 0;
					stackF.Padding = 0.5;
					stackF.BackgroundColor = Color.Black;
					stackF.Spacing = 0;
					stackF.Orientation = StackOrientation.Vertical;

					StackLayout stack = new StackLayout();
					stack.Margin = 0.5;
					stack.Padding = 0.5;
					stack.BackgroundColor = Color.Black;
					stack.Spacing = 1;
					stack.Orientation = StackOrientation.Vertical;

					// The grids hold the latest answer only.
					viewInner1.Children.Clear();
					viewInner2.Children.Clear();
					viewInner1.Children.Add(stack, 0, 0);
					viewInner2.Children.Add(stackF, 0, 0);

					{
						StackLayout stackLine = new StackLayout();
						stackLine.Margin = 0;
						stackLine.Padding = 0.5;
						stackLine.BackgroundColor = Color.Black;
						stackLine.Spacing = 0;
						stackLine.Orientation = StackOrientation.Horizontal;
						stackF.Children.Add(stackLine);

						{
							Label labelT = new Label();
							labelT.Margin = 0.5;
							labelT.VerticalTextAlignment = TextAlignment.Center;
							labelT.HorizontalTextAlignment = TextAlignment.Start;
							labelT.WidthRequest = 200;
							labelT.HeightRequest = 20;
							labelT.BackgroundColor = Color.White;

							labelT.Text = "Name";
							stack.Children.Add(labelT);
							{
								// Header row of 96 quarter-hour labels. The five slots around now
								// are silver and wider (40 rather than 25).
								Label[] l2 = new Label[96];
								for (int zi = 0; zi < 96; zi++)
								{
									l2[zi] = new Label();
									l2[zi].Margin = 0.5;
									l2[zi].VerticalTextAlignment = TextAlignment.Center;
									l2[zi].HorizontalTextAlignment = TextAlignment.Start;
									l2[zi].FontSize = 8;
									if (zi >= now - 2 && zi <= now + 2)
									{
										l2[zi].BackgroundColor = Color.Silver;
									}
									else
									{
										l2[zi].BackgroundColor = Color.White;
									}
									// Formats slot zi as hours and minutes. For example, zi = 37
									// gives 37 / 4 = 9 and (37 - 36) * 15 = 15, so the label reads
									// "09:15".
									string zs = (zi / 4).ToString("00") + ":" + ((zi - ((zi / 4) * 4)) * 15).ToString("00");
									if (zi >= now - 2 && zi <= now + 2)
										l2[zi].WidthRequest = 40;
									else
										l2[zi].WidthRequest = 25;
									l2[zi].HeightRequest = 20;
									l2[zi].Text = zs;
									stackLine.Children.Add(l2[zi]);
								}
								if (m_nMode == 1)
								{
									// Reorders the records so hasCalls descends. Whenever a later
									// record ranks higher, it is moved to index z and z is checked
									// again, so each position ends up holding the highest
									// remaining value.
									for (int z = 0; z < cr.Count; z++)
									{
										var c1 = cr[z];
										for (int z2 = z + 1; z2 < cr.Count; z2++)
										{
											var c2 = cr[z2];
											if (c2.hasCalls.CompareTo(c1.hasCalls) > 0)
											{
												cr.RemoveAt(z2);
												cr.Insert(z, c2);
												z--;
												break;
											}
										}
									}
									foreach (var c in cr)
									{
										// Records with no calls get no rows.
										if( c.hasCalls != "0")
										{
											// p counts how many calls cover each minute of the
											// day. Its peak, max, is the number of rows drawn for
											// this record, so overlapping calls can appear side by
											// side. arrive and leave must lie within 0 to 1440 to
											// index p.
											int[] p = new int[1440];
											for (int i = 0; i < 1440; i++)
												p[i] = 0;
											foreach (var p2 in c.cc)
											{
												for (int i = p2.arrive; i < p2.leave; i++)
												{
													p[i]++;

												}
											}
											int max = 0;
											for (int i = 0; i < 1440; i++)
											{
												if (p[i] > max)
													max = p[i];
											}
											// A record whose calls all have zero length still gets
											// one row.
											if (max == 0)
												max = 1;
											// j records which employee filled each minute on each
											// row, so a later row skips minutes already drawn on an
											// earlier one.
											string[][] j = new string[1440][];
											for (int i = 0; i < 1440; i++)
											{
												j[i] = new string[max];
												for (int i2 = 0; i2 < max; i2++)
													j[i][i2] = "";
											}
											// Each pass draws one row: a name label in stack and
											// 96 tappable slots in stackF.
											for (int j2 = 0; j2 < max; j2++)
											{
												StackLayout stackC = new StackLayout();
												stackC.Margin = 0;
												stackC.Padding = 0.5;
												stackC.BackgroundColor = Color.Black;
												stackC.Spacing = 0;
												stackC.Orientation = StackOrientation.Horizontal;
												Label labelC = new Label();
												labelC.Margin = 0.5;
												labelC.VerticalTextAlignment = TextAlignment.Center;
												labelC.HorizontalTextAlignment = TextAlignment.Start;
												labelC.WidthRequest = 200;
												labelC.HeightRequest = 20;
												labelC.Text = c.szClient;
												if (c.hasCalls == "2")
													labelC.BackgroundColor = Color.Pink;
												else if (c.hasCalls == "1")
													labelC.BackgroundColor = Color.Yellow;
												else
													labelC.BackgroundColor = Color.Lime;

												stack.Children.Add(labelC);

												MyLabel[] l = new MyLabel[96];
												for (int zi = 0; zi < 96; zi++)
												{
													l[zi] = new MyLabel();
													l[zi].GestureRecognizers.Add(tgr);
													l[zi].Margin = 0.5;
													if (zi >= now - 2 && zi <= now + 2)
													{
														l[zi].BackgroundColor = Color.Silver;
													}
													else
													{
														l[zi].BackgroundColor = Color.White;
													}
													if (zi >= now - 2 && zi <= now + 2)
														l[zi].WidthRequest = 40;
													else
														l[zi].WidthRequest = 25;
													l[zi].HeightRequest = 20;
													l[zi].Text = "";
													stackC.Children.Add(l[zi]);
												}
												stackF.Children.Add(stackC);
												foreach (var c2 in c.cc)
												{
													for (int i2 = c2.arrive; i2 < c2.leave; i2++)
													{
														// Looks for any earlier row that already shows this
														// employee at this minute.
														bool bShownAbove = false;
														for (int j3 = 0; j3 < j2; j3++)
														{
															if (j[i2][j3] == c2.szEmployee)
															{
																bShownAbove = true;
																break;
															}
														}
														// A visit skips the minutes that are taken on this
														// row, or that an earlier row already shows for the
														// same employee; a later row draws them.
														if ((j[i2][j2] != "") | bShownAbove)
														{
															continue;
														}
														else
														{
															// Minute i2 maps to slot i2/15, the label under
															// the header's slot of the same index.
															l[i2 / 15].BackgroundColor = GetStateColor(c2.nState, c2.arrive);
															// Builds the tap text on three lines: the client and
															// phone, the employee and phone/mobile, and the
															// scheduled times. A fourth line gives the clock
															// status. Several minutes map to one slot, so the
															// last call drawn into a slot sets its colour and
															// text.
															l[i2 / 15].Tag = c.szClient + " - " + c.szTelephone + "\r\n" + c2.szEmployee + " - " + c2.szTelephone + "/" + c2.szMobile + "\r\n" + c2.dtSt + " - " + c2.dtEn + "\r\n";
															if (c2.dtIn == "")
															{
																l[i2 / 15].Tag += "Not yet arrived";
															}
															else if (c2.dtOut == "")
															{
																l[i2 / 15].Tag += "Arrived : " + c2.dtIn;
															}
															else
															{
																l[i2 / 15].Tag += "Arrived : " + c2.dtIn + ", Departed : " + c2.dtOut;
															}
															// Marks the minute as used on this row. For example,
															// take visits A (600–660) and B (630–690) by
															// different employees. Row 0 draws A and also B's
															// free minutes 660–689. Row 1 then skips A, draws
															// B's minutes 630–659, and skips 660–689 because B
															// is shown above.
															j[i2][j2] = c2.szEmployee;
														}
													}
												}
											}
										}
									}
								}
								else if (m_nMode == 0)
								{
									// Sorts the employee rows in the same way as the client rows
									// above.
									for( int z=0;z<er.Count;z++ )
									{
										var e1 = er[z];
										for( int z2=z+1;z2<er.Count;z2++ )
										{
											var e2 = er[z2];
											if (e2.hasCalls.CompareTo(e1.hasCalls)>0)
											{
												er.RemoveAt(z2);
												er.Insert(z, e2);
												z--;
												break;
											}
										}
									}
									foreach (var c in er)
									{
										if( c.hasCalls != "0")
										{
											int[] p = new int[1440];
											for (int i = 0; i < 1440; i++)
												p[i] = 0;
											foreach (var p2 in c.cc)
											{
												for (int i = p2.arrive; i < p2.leave; i++)
												{
													p[i]++;

												}
											}
											int max = 0;
											for (int i = 0; i < 1440; i++)
											{
												if (p[i] > max)
													max = p[i];
											}
											if (max == 0)
												max = 1;
											string[][] j = new string[1440][];
											for (int i = 0; i < 1440; i++)
											{
												j[i] = new string[max];
												for (int i2 = 0; i2 < max; i2++)
													j[i][i2] = "";
											}
											for (int j2 = 0; j2 < max; j2++)
											{
												StackLayout stackC = new StackLayout();
												stackC.Margin = 0;
												stackC.Padding = 0.5;
												stackC.BackgroundColor = Color.Black;
												stackC.Spacing = 0;
												stackC.Orientation = StackOrientation.Horizontal;
												Label labelC = new Label();
												labelC.Margin = 0.5;
												labelC.VerticalTextAlignment = TextAlignment.Center;
												labelC.HorizontalTextAlignment = TextAlignment.Start;
												labelC.WidthRequest = 200;
												labelC.HeightRequest = 20;
												labelC.Text = c.szEmployee;
												if (c.hasCalls == "2")
													labelC.BackgroundColor = Color.Pink;
												else if (c.hasCalls == "1")
													labelC.BackgroundColor = Color.Yellow;
												else
													labelC.BackgroundColor = Color.Lime;

												stack.Children.Add(labelC);

												MyLabel[] l = new MyLabel[96];
												for (int zi = 0; zi < 96; zi++)
												{
													l[zi] = new MyLabel();
													l[zi].GestureRecognizers.Add(tgr);
													l[zi].Margin = 0.5;
													if (zi >= now - 2 && zi <= now + 2)
													{
														l[zi].BackgroundColor = Color.Silver;
													}
													else
													{
														l[zi].BackgroundColor = Color.White;
													}
													if (zi >= now - 2 && zi <= now + 2)
														l[zi].WidthRequest = 40;
													else
														l[zi].WidthRequest = 25;
													l[zi].HeightRequest = 20;
													l[zi].Text = "";
													stackC.Children.Add(l[zi]);
												}
												stackF.Children.Add(stackC);
												foreach (var c2 in c.cc)
												{
													for (int i2 = c2.arrive; i2 < c2.leave; i2++)
													{
														bool bShownAbove = false;
														for (int j3 = 0; j3 < j2; j3++)
														{
															// In this view the row occupancy records client
															// names, so a client already drawn on an earlier row
															// at that minute is skipped.
															if (j[i2][j3] == c2.szClient)
															{
																bShownAbove = true;
																break;
															}
														}
														if ((j[i2][j2] != "") | bShownAbove)
														{
															continue;
														}
														else
														{
															l[i2 / 15].BackgroundColor = GetStateColor(c2.nState, c2.arrive);
															l[i2 / 15].Tag = c.szEmployee + " - " + c.szTelephone + "/" + c.szMobile + "\r\n" + c2.szClient + " - " + c2.szTelephone + "\r\n" + c2.dtSt + " - " + c2.dtEn + "\r\n";
															if (c2.dtIn == "")
															{
																l[i2 / 15].Tag += "Not yet arrived";
															}
															else if (c2.dtOut == "")
															{
																l[i2 / 15].Tag += "Arrived : " + c2.dtIn;
															}
															else
															{
																l[i2 / 15].Tag += "Arrived : " + c2.dtIn + ", Departed : " + c2.dtOut;
															}
															j[i2][j2] = c2.szClient;
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Each return leads to one refresh five minutes later, made only if no later return
			// came and the page is still shown; that refresh's answer starts the next.
			int nTimer = ++m_nTimer;
			// Runs once after five minutes, because the callback returns false. The check compares
			// the captured count with m_nTimer.
			Device.StartTimer(new TimeSpan(0, 5, 0), () => {
				// Update ui
				if (nTimer == m_nTimer && Parent == App.m_App.MainPage)
					Refresh();
				return false; // True = Repeat again, False = Stop the timer
			});
			return true;

		}
		void Back_Tapped(System.Object sender, System.EventArgs e)
		{
			Navigation.PopAsync();
		}
		/// <summary>
		/// Switches to the employee view and requests fresh data; the view changes only once the
		/// answer arrives.
		/// </summary>
		void RefreshEmployee_Tapped(System.Object sender, System.EventArgs e)
		{
			m_nMode = 0;
			Refresh();
		}
		/// <summary>
		/// Switches to the client view and requests fresh data.
		/// </summary>
		void RefreshClient_Tapped(System.Object sender, System.EventArgs e)
		{
			m_nMode = 1;
			Refresh();
		}

		/// <summary>
		/// A list cell whose view is a Grid. The Grid's binding context is bound to the item's
		/// Image property.
		/// </summary>
		class CustomCell : ViewCell
		{
			Grid lv;

			public CustomCell()
			{
				lv = new Grid();
				lv.SetBinding(BindingContextProperty, "Image");
				View = lv;
			}
		}

		/// <summary>
		/// Item type whose Image property supplies the Grid binding used by CustomCell.
		/// </summary>
		class ClientDisplay
		{
			public Grid Image { get; set; }
		}
	}

}
