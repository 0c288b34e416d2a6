/*
 * Rewrites the settings text of one legacy step into the current form for its action.
 * UpgradeStepAML first applies fixed text rewrites for known renamed actions and activities. It
 * then looks for a plugin action whose tag matches and lets that action and its activities upgrade
 * the text, with ActionUpgradeCallback re-encrypting passwords on the way. If no tag matches, it
 * finds an activity whose LegacyActivityAttribute names the old tag and renames the tag and
 * activity by text replacement. The two element-value helpers save a step's element text and
 * restore it after the upgrade for a few listed actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interop.LegacyTaskImport;
using AutoMate.Plugins;
using AutoMate.Tasks;
using AutoMate.Utilities.v11;
using System.Reflection;
using System.Xml;

namespace ImportUtil
{
	public class AML3TaskConverterUpgradeCallback : IAML2UpgradeCallback
	{
		/// <summary>
		/// Shared by every GetUpdatedAML call and built once in the constructor over the same
		/// importer, which may be null.
		/// </summary>
		ActionUpgradeCallback theActionUpgradeCallback;
		AML2TaskImportClass _Importer;
		IPluginCoordinator _Pc = null;

		public AML3TaskConverterUpgradeCallback(IPluginCoordinator Pc, AML2TaskImportClass anImporter)
		{
			_Pc = Pc;
			_Importer = anImporter;
			theActionUpgradeCallback = new ActionUpgradeCallback(_Importer);
		}

		/// <summary>
		/// Parses OriginalAML, attaches the given activity and lets that activity rewrite the text,
		/// passing the password callback so encrypted values move to the new passphrase.
		/// </summary>
		private string GetUpdatedAML(ActivityInfo activityinfo, string OriginalAML)
		{
			AmlParam aml = AmPluginComponent.CreateParam(OriginalAML);
			aml.Activity = activityinfo;

			return activityinfo.GetUpdatedAML(aml, theActionUpgradeCallback);
		}

		private string GetUpdatedAML(ActionInfo theAction, string OriginalAML)
		{
			AmlParam aml = AmPluginComponent.CreateParam(OriginalAML);

			// The activity is chosen by the ActivityId parsed from the text, so the text must
			// already name an activity this action knows.
			ActivityInfo actInfo = theAction.GetActivity(aml.ActivityId);
			aml.Activity = actInfo;

			return actInfo.GetUpdatedAML(aml, theActionUpgradeCallback);
		}

		/// <summary>
		/// Returns the upgraded text, or string.Empty when neither a matching action tag nor a
		/// legacy activity attribute was found. The early returns for the FTP swap and the session
		/// and date renames skip all plugin processing.
		/// </summary>
		public string UpgradeStepAML(string ActionName, string OriginalAML, int FromMajorVersion, int FromMinorVersion, int FromReleaseVersion)
		{
			string NewAML = string.Empty;

			//V10.0.0 FTP upload steps had their source and dest switched,
			//so swap them back unless the step is already flagged as fixed.
			if (FromMajorVersion == 10 && FromMinorVersion == 0 && FromReleaseVersion == 0)
			{
				// Only upload steps without the fixed flag are swapped. Example: SOURCE="a"
				// DEST="b" becomes TEMPSOURCE="a" DEST="b", then TEMPSOURCE="a" SOURCE="b", then
				// DEST="a" SOURCE="b". The temporary name keeps the original source apart while
				// DEST is renamed.
				if (OriginalAML.Contains("AMFTP ACTIVITY=\"upload\"") && !OriginalAML.Contains("V100052=\"YES\""))
				{
					OriginalAML = OriginalAML.Replace("SOURCE", "TEMPSOURCE");
					OriginalAML = OriginalAML.Replace("DEST", "SOURCE");
					OriginalAML = OriginalAML.Replace("TEMPSOURCE", "DEST");
					return OriginalAML;
				}
			}

			// The renamed text is returned at once, without any plugin upgrade.
			if (OriginalAML.ToUpper().Contains("<AMSESSION"))
			{
				NewAML = OriginalAML.Replace("AMSESSION", "AMCOMPUTER");
				return NewAML;
			}

			if (OriginalAML.ToUpper().Contains("<AMSETDATEANDTIME"))
			{
				NewAML = OriginalAML.Replace("AMSETDATEANDTIME", "AMCOMPUTER ACTIVITY=\"system_time\"");
				return NewAML;
			}

			// Example: <AMWINDOW ACTIVITY="wait" becomes <AMWAIT ACTIVITY="window". ActionName is
			// changed too, so the tag lookup below matches the wait action instead of the old one.
			if (OriginalAML.ToUpper().Contains("<AMWINDOW") && OriginalAML.Contains("ACTIVITY=\"wait\""))
			{
				OriginalAML = OriginalAML.Replace("<AMWINDOW", "<AMWAIT").Replace("ACTIVITY=\"wait\"", "ACTIVITY=\"window\"");
				ActionName = "AMWAIT";
			}
			else if (OriginalAML.ToUpper().Contains("<AMPROCESSES") && OriginalAML.Contains("ACTIVITY=\"wait\""))
			{
				OriginalAML = OriginalAML.Replace("<AMPROCESSES", "<AMWAIT").Replace("ACTIVITY=\"wait\"", "ACTIVITY=\"process\"");
				ActionName = "AMWAIT";
			}

			// Queue attribute activities take their plural name. Only one of the two renames is
			// applied per step.
			if (OriginalAML.ToUpper().Contains("<AMAWSSQS"))
			{
				if (OriginalAML.Contains("=\"get_queue_attribute\""))
				{
					OriginalAML = OriginalAML.Replace("=\"get_queue_attribute\"", "=\"get_queue_attributes\"");
				}
				else if (OriginalAML.Contains("=\"set_queue_attribute\""))
				{
					OriginalAML = OriginalAML.Replace("=\"set_queue_attribute\"", "=\"set_queue_attributes\"");
				}
			}

			// Each action is first matched by tag. If that yields nothing, the same action's
			// activities are checked for a legacy attribute naming the old tag. The loop stops at
			// the first action that produces non-empty text.
			IEnumerable<ActionInfo> ActionList = _Pc.GetActionInstances();
			foreach (ActionInfo ActionObj in ActionList)
			{
				// Case-insensitive match of the plugin tag against the step's action name.
				if (string.Compare(ActionObj.Tag, ActionName, true) == 0)
				{
					string UpdatedActionAML = string.Empty;
					// Text holding a quoted AM2 or AM3 prefix carries encrypted values, so the
					// activity upgrade runs first and its output is what UpgradeAML receives.
					if (OriginalAML.Contains("\"AM2") || OriginalAML.Contains("\"AM3"))
					{
						//SOME ACTION AML HAS TO BE "FIXED" PRIOR TO AN ACTION'S UPGRADEAML being called
						UpdatedActionAML = GetUpdatedAML(ActionObj, OriginalAML);

						OriginalAML = UpdatedActionAML;
					}

					//Call each Action's UpgradeAML method
					string UpgradedActionAML = ActionObj.UpgradeAML(OriginalAML, FromMajorVersion, FromMinorVersion, FromReleaseVersion);
					// UpgradeAML's result wins. The text from the activity upgrade is used only
					// when UpgradeAML returned null or empty.
					if (!string.IsNullOrEmpty(UpgradedActionAML))
					{
						NewAML = UpgradedActionAML;
					}
					else if (!string.IsNullOrEmpty(UpdatedActionAML))
						NewAML = UpdatedActionAML;

					// The element text is read before the activity upgrade that follows.
					// FixDefaultValueActivities writes it back only if the rewritten element comes
					// out empty.
					if (!string.IsNullOrEmpty(NewAML))
					{
						//now get the element value stored in the old old V3 AML value attribute
						string elementValue = GetElementValueForDefaultAttribute(NewAML, ActionObj);

						//BUG 52315
						//So, Each Activity has the ability to upgrade itself seperately from its
						//ActionInfo parent element, so call that Upgrade method for each ActivityInfo now
						//NOTE now the UpgradeAML method of the ActivityInfo is responsible for making the result
						//known to any $Upgrade$Messages$
						NewAML = GetUpdatedAML(ActionObj, NewAML);

						if (!string.IsNullOrWhiteSpace(elementValue))
						{
							NewAML = FixDefaultValueActivities(NewAML, ActionObj, elementValue);
						}

						// Leaves the action loop at once, so the legacy attribute scan below never
						// runs after a tag match that produced text. An empty result falls through
						// to that scan for the same action.
						break;
					}
				}

				//If we didn't find an ActionInfo that can upgrade the aml, then we
				//have to support the Legacy 2.0 & Legacy 3.0 Action Plugins (See Ticket 52205)
				//also, Ticket 52315

				//Additional Note... :(
				//See the code further down that says $$$$$ ... if you will have to look at the
				//XML attributes and make conversions from them.
				foreach (ActivityInfo activityInfo in ActionObj.Activities)
				{
					// Activity types carrying LegacyActivityAttribute name the old action tag they
					// replace. Activities without the attribute are skipped.
					LegacyActivityAttribute legacyActivityAttribute = (LegacyActivityAttribute)System.Attribute.GetCustomAttribute
					(activityInfo.GetType(), typeof(LegacyActivityAttribute));

					if (legacyActivityAttribute != null)
					{
						// Only the first matching activity is used: the break below leaves the
						// activity loop, while the continue statements move on to the next
						// activity.
						if (string.Compare(legacyActivityAttribute.ActionTag, ActionName, true) == 0)
						{
							// The start-task step keeps its tag and is only passed through the
							// activity upgrade.
							if (legacyActivityAttribute.ActionTag.ToUpper() == "AMSTARTTASK")
							{
								//BUG 52331 - AMSTARTTASK needs us to set 
								//the hundreds & tens flag in the "internalVersion"
								//attribute to, in this case, "74" which translates 
								//to not convert from double to big decimal scientific notation, 
								//and do XML encode on all the parameter data.
								NewAML = GetUpdatedAML(ActionObj, OriginalAML);
							}
							else
							{
								//first change the Tag value to new action plugin tag
								if (ActionName.ToUpper() == "AMPAUSE")
								{
									// Only the opening tag is renamed here; the closing tag is
									// renamed further down for every branch.
									NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper());
								}
								else if (ActionName.ToUpper() == "AMWEBTEXT")
								{
									if (activityInfo.Id.ToLower() == "html_encode_decode")
									{
										//The AML3 Web Text never had a "html_encode_decode" activity, instead 
										//the activity was shared with the AML3 Text activity - $$$$$
										if (OriginalAML.Contains("=\"htmlencode\""))
										{
											// Example: an htmlencode value is replaced by the
											// html_encode_decode activity id on the new tag, with
											// no ACTION attribute added.
											NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" +
										   ActionObj.Tag.ToUpper()).Replace("=\"htmlencode\"", "=\"" + activityInfo.Id + "\"");
										}
										else if (OriginalAML.Contains("=\"htmldecode\""))
										{
											// The decode case inserts ACTION="decode" right after
											// the new tag name, then puts the activity id where
											// htmldecode was.
											NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper() + " ACTION=\"decode\"")
												.Replace("=\"htmldecode\"", "=\"" + activityInfo.Id + "\"");
										}
										else continue;  //This would catch some state problem, so just continue on
									}
									else if (activityInfo.Id.ToLower() == "url_encode_decode")
									{
										//The URL Decode activity has "urldecode" in the ACTION parameter,
										//but AML3 has url_encode_decode in there... also, the URL Decode activity in AML3 actually
										//uses the "decode" to memo this activity, instead of sharing "encode" with
										//the URL Encode activity in AML3.  Therefore, we have to set BOTH
										//the tag to AMWEBTEXT and the action to "decode"... then make the ACTIVITY="url_encode_decode" 
										if (OriginalAML.Contains("=\"urldecode\""))
										{
											NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper() + " ACTION=\"decode\"").Replace("=\"urldecode\"", "=\"" + activityInfo.Id + "\"");
										}
										else
										{ 
											// Any other URL step gets the activity id inserted
											// right after the new tag name.
											NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper() + " ACTIVITY=\"" + activityInfo.Id + "\"");
										}
									}
									else continue;  //This would catch some state problem, so just continue on
								}
								else
								{

									//YES -- THIS IS SPECIFIC TO THE AMDATABASE ACTIONS,
									//MOST OF WHICH USED TO USING THE ACTION ATTRIBUTE BUT
									//THAT HAD BEEN CHANGED TO "ACTIVITY" OVER IN THE DROP FROM 
									//AM2014 to AM2015!!!!!!!
									if (OriginalAML.Contains(" ACTIVITY=\""))
									{
										// Steps that already carry an ACTIVITY attribute only need
										// the tag renamed.
										NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper());
									}
									else if (ActionObj.Tag.ToUpper() == "AMNETWORK")
									{
										// WOW... A horrible tag name for a list of activities that really don't fit together :)
										NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper());

										// The old tags merged into this action are told apart by
										// the legacy tag. Each branch adds or rewrites the
										// attribute that names the activity before ACTION is
										// renamed to ACTIVITY.
										if (legacyActivityAttribute.ActionTag.ToUpper() == "AMDIALUP")
										{
											if (NewAML.Contains(" ACTION=\""))
											{
												//AML2 used to have this value and now we have to replace it with the correct connection
												if (NewAML.Contains("connect_manual"))
												{
													// Example: ACTION="connect_manual" becomes
													// CONNECTION="manual", so the ACTION to ACTIVITY
													// rename below no longer finds it.
													NewAML = NewAML.Replace("ACTION=\"connect_manual\"", "CONNECTION=\"manual\"");
												}
											}	
										}
										else if (legacyActivityAttribute.ActionTag.ToUpper() == "AMPING" && !NewAML.Contains(" ACTION=\""))
										{
											//For some reason, the old version of this action did not create an ACTION attribute if Send was the intended, 
											//but the new version has "send" as a specific ACTIVITY to do this - that is why we need to ADD an ACTIVITY= for this case
											NewAML = NewAML.Replace("<AMNETWORK", "<AMNETWORK ACTIVITY=\"send\"");
										}
										else if (legacyActivityAttribute.ActionTag.ToUpper() == "AMNETDRIVE" && !NewAML.Contains(" ACTION=\""))
										{
											//The old version of this action did not create an ACTION attribute for connecting as a specific user, 
											//but the new version has "connect_specific_user" as a specific ACTIVITY to do this - that is why we need to ADD an ACTIVITY= for this case
											NewAML = NewAML.Replace("<AMNETWORK", "<AMNETWORK ACTIVITY=\"connect_specific_user\"");
										}

										//AML2 used to have this attribute as ACTION and we must change it for any parse to work
										NewAML = NewAML.Replace(" ACTION=\"", " ACTIVITY=\"");
									}
									else
										NewAML = OriginalAML.Replace("<" + legacyActivityAttribute.ActionTag.ToUpper(), "<" + ActionObj.Tag.ToUpper() + " ACTIVITY=\"" + activityInfo.Id + "\"");
								}

								// Renames the closing tag to match. A self-closing step has no
								// closing tag and is left as is.
								NewAML = NewAML.Replace("</" + legacyActivityAttribute.ActionTag.ToUpper(), "</" + ActionObj.Tag.ToUpper());

								// $$$$$
								//Special cases that we know of, that need some changes:
								if (ActionName == "AMTEXTFORMATDATETIME")
								{
									// The tag-renamed step goes through the action's own
									// UpgradeAML, and that result is used as is.
									NewAML = ActionObj.UpgradeAML(NewAML, FromMajorVersion, FromMinorVersion, FromReleaseVersion);
								}
								else if (ActionName == "AMSPLITFILE")
								{
									//AMSPLITFILE is a special case with the new AMSPLITFILE mainly because they
									//didn't update their object model to use the same
									//names as all the V10 Actions had with a SourceFile attribute 
									//& DestinationFile.  WOW.
									//The "DESTINATION" attribute was replaced with the word "DEST" and the rest
									//of the AML BY AN UPGRADEAML subroutine in the plugin itself.
									//But, to have that work we need to replace the DESTINATION with the word
									//"DEST."  WOW!!!!
									NewAML = NewAML.Replace(" DESTINATION=", " DEST=");
								}
								else if ((legacyActivityAttribute.ActionTag.ToUpper() == "AMSQLQUERY" ||
									legacyActivityAttribute.ActionTag.ToUpper() == "AMSQLSTOREDPROC") && FromMajorVersion < 10)
								{
									//BUG 53468 - AMSQLQUERY & AMSQLSTOREDPROC changed from 
									//"ConnectionString" to "ConnectionType" & "Connection"
									//Keep in mind that this DOES NOT happen on V10 upgrades
									//only V11 (AM2014)
									if (NewAML.Contains(" CONNECTIONSTRING="))
									{
										// Example: CONNECTIONSTRING="x" becomes
										// CONNECTIONTYPE="connection_string"  CONNECTION="x".
										// Steps with encrypted prefixes then get the same element
										// save, activity upgrade and restore as a tag match.
										NewAML = NewAML.Replace(" CONNECTIONSTRING=", " CONNECTIONTYPE=\"connection_string\"  CONNECTION=");

										if ((OriginalAML.Contains("\"AM2") || OriginalAML.Contains("\"AM3")))
										{
											//now get the element value stored in the old old V3 AML value attribute
											string elementValue = GetElementValueForDefaultAttribute(NewAML, ActionObj);

											NewAML = GetUpdatedAML(ActionObj, NewAML);

											if (!string.IsNullOrWhiteSpace(elementValue))
											{
												NewAML = FixDefaultValueActivities(NewAML, ActionObj, elementValue);
											}
										}
									}
									else if (NewAML.Contains(" PREDEFINEDCONNECTION="))
									{
										// Example: PREDEFINEDCONNECTION="p" becomes
										// CONNECTIONTYPE="predefined" CONNECTION="p".
										NewAML = NewAML.Replace(" PREDEFINEDCONNECTION=", " CONNECTIONTYPE=\"predefined\" CONNECTION=");
									}
									//BUG 53486 - AMDATABASE & AMSQLQUERY & AMSQLSTOREDPROC all require
									//a ConnectionString & Session attribute - the Session attribute
									//is added here when the step has neither connection attribute
									else if (!NewAML.Contains("SESSION"))
									{
										// Inserts a default session right after the opening
										// database tag when neither connection attribute nor any
										// SESSION text is present.
										NewAML = NewAML.Replace("<AMDATABASE", "<AMDATABASE SESSION=\"DatabaseSession1\"");
									}

								}
								else if (ActionObj.Tag.ToUpper() == "AMDATABASE" && FromMajorVersion < 10)
								{
									//UGLY, and just a clean up job 
									NewAML = GetUpdatedAML(ActionObj, NewAML);
								}
								else if (NewAML.Contains("\"AM2") || OriginalAML.Contains("\"AM3"))
								{
									//when the AML is "AM2" or "AM3" the ACTIONAML which we just created above from
									//SourceAML may have "AM2" encrypted data in it and we
									//need "AM3"
									NewAML = GetUpdatedAML(ActionObj, NewAML);

								}

							}
							break;
						}
					}
				}

				// Stop at the first action whose tag match or legacy activity produced text;
				// otherwise try the next action.
				if (!string.IsNullOrEmpty(NewAML))
					break;
			}

			return NewAML;
		}

		/// <summary>
		/// Returns the inner XML of the step element for the listed action and activity pairs. It
		/// returns null for any other step or when the text will not parse. Tags are compared
		/// case-sensitively in lower case, and &amp;&amp; binds tighter than ||, so each tag pairs
		/// only with its own activity test.
		/// </summary>
		private string GetElementValueForDefaultAttribute(string UpgradedAML, ActionInfo theAction)
		{

			string ElementValue = null;

			//Hmm, only the new style actions have any data in their elements
			//and, right now, only this list of activities is affected by this, hence
			//I am not being generic with this
			if (theAction.Tag == "amdatabase" && UpgradedAML.Contains("ACTIVITY=\"sql_query\"")
				|| (theAction.Tag == "aminteract" && UpgradedAML.Contains("ACTIVITY=\"set_text\""))
				 || (theAction.Tag == "amemail" && UpgradedAML.Contains("ACTIVITY=\"send\""))
				 || (theAction.Tag == "amtext" && (UpgradedAML.Contains("ACTIVITY=\"html_encode_decode\"")
				 || UpgradedAML.Contains("ACTIVITY=\"encryption_base64\"")))
				)
			{

				XmlDocument AMLDoc = new XmlDocument();
				XmlNode FirstNode = null;
				try
				{
					//upgradedAML may have a bad XML Fragment due to the way the act saved 
					//numbers as 'double' datatype, so "fix" that for reading
					string FixedAML = string.Format("<UpgradeNode>{0}</UpgradeNode>", UpgradedAML);
					// The wrapper element gives the fragment a single root, so the step element is
					// its first child.
					AMLDoc.LoadXml(FixedAML);
					FirstNode = AMLDoc.SelectSingleNode("//UpgradeNode").FirstChild;
					if (FirstNode != null)
					{
						ElementValue = FirstNode.InnerXml;
					}
				}
				catch { }
			}

			return ElementValue;

		}

		/// <summary>
		/// Writes elementValue back into the step element when that element has become empty, and
		/// returns the rebuilt element text. In every other case, including a parse failure, it
		/// returns UpgradedAML unchanged.
		/// </summary>
		private string FixDefaultValueActivities(string UpgradedAML, ActionInfo theAction, string elementValue)
		{
			//Now that done with upgradeAML and the ActivityInfo wrapper around 
			//it, well have to hack the $Element value back - ugh

			//these checks are just some astute step about the action and activity
			//in question, it just avoids the need to do GetElementValueFor... 
			//which is really doing an XML load and navigation of the 
			//ACtionElement passed in
			if (theAction.Tag == "amdatabase" && UpgradedAML.Contains("ACTIVITY=\"sql_query\"")
				|| (theAction.Tag == "aminteract" && UpgradedAML.Contains("ACTIVITY=\"set_text\""))
				 || (theAction.Tag == "amemail" && UpgradedAML.Contains("ACTIVITY=\"send\""))
				 || (theAction.Tag == "amtext" && (UpgradedAML.Contains("ACTIVITY=\"html_encode_decode\"")
				 || UpgradedAML.Contains("ACTIVITY=\"encryption_base64\"")))
				)
			{

				XmlDocument AMLDoc = new XmlDocument();
				XmlNode FirstNode = null;
				try
				{
					//upgradedAML may have a bad XML Fragment due to the way the act saved 
					//numbers as 'double' datatype, so "fix" that for reading
					string FixedAML = string.Format("<UpgradeNode>{0}</UpgradeNode>", UpgradedAML);
					AMLDoc.LoadXml(FixedAML);
					FirstNode = AMLDoc.SelectSingleNode("//UpgradeNode").FirstChild;
					// Nothing is done when the element still holds text, so content kept by the
					// upgrade is never overwritten.
					if (FirstNode != null && string.IsNullOrWhiteSpace(FirstNode.InnerXml))
					{

						// If the action's matching attribute holds a value, the text is returned
						// untouched. An empty attribute is removed so the element text takes its
						// place. When the attribute is absent, the element text is still written.
						if (theAction.Tag == "amdatabase" && FirstNode.Attributes["SQLQUERY"] != null)
						{
							if (string.IsNullOrEmpty(FirstNode.Attributes["SQLQUERY"].Value))
							{
								FirstNode.Attributes.RemoveNamedItem("SQLQUERY");
							}
							else
								return UpgradedAML;
						}
						else if (theAction.Tag == "aminteract" && FirstNode.Attributes["TEXT"] != null)
						{
							if (string.IsNullOrEmpty(FirstNode.Attributes["TEXT"].Value))
							{
								FirstNode.Attributes.RemoveNamedItem("TEXT");
							}
							else
								return UpgradedAML;
						}
						else if (theAction.Tag == "amemail" && FirstNode.Attributes["BODY"] != null)
						{
							if (string.IsNullOrEmpty(FirstNode.Attributes["BODY"].Value))
							{
								FirstNode.Attributes.RemoveNamedItem("BODY");
							}
							else
								return UpgradedAML;
						}
						else if (theAction.Tag == "amtext" && FirstNode.Attributes["TEXT"] != null)
						{
							if (string.IsNullOrEmpty(FirstNode.Attributes["TEXT"].Value))
							{
								FirstNode.Attributes.RemoveNamedItem("TEXT");
							}
							else
								return UpgradedAML;
						}

						FirstNode.InnerXml = elementValue;
						// OuterXml of the step element leaves out the wrapper added for parsing.
						UpgradedAML = FirstNode.OuterXml;
					}
				}
				catch { }

			}

			return UpgradedAML;

		}
	}
}
