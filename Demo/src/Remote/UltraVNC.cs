/*
 * Applies a server's VNC configuration response to local settings. DecodeResponse parses the JSON,
 * writes a changed agent id or refresh cycle into the agent's INI through _config, and then passes
 * the admin, ultravnc and common "key=value" lists to DecodeSectionParams, which compares each key
 * with the matching vncConfig property and writes it when it differs. Admin keys listed under
 * removeParams are then deleted. If any VNC key was written or deleted, the VNC config is
 * refreshed and the "rdp-agent" service is restarted. Both methods share the _vncconfig instance
 * that is created in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Newtonsoft.Json;
using Demo.Interfaces;
using Demo.Model;
using Demo.Service;
using Demo.AppCode;
using log4net;

using System.Threading;
using System.ServiceProcess;
using System.Net.NetworkInformation;
namespace Demo.Remote
{
    public class UltraVNC : IRDP
    {
        Config _config;
        //VNC Config parameters
        vncConfig _vncconfig = null;
        //Constructor
        public UltraVNC(AppCode.Config config)
        {
            _config = config;
            _vncconfig = new vncConfig();
        }

        //Decode input response payload
        public bool DecodeResponse(string response)
        {
            // Only a refresh-cycle change sets this to true; changes to the agent id and VNC keys
            // do not affect the return value.
            bool responseStatus = false;
            try
            {

                //Deserialize response from http/https server
                var httpResponse = JsonConvert.DeserializeObject<VNCResponse>(response);

                //Update agent id and refresh cycle if required
                if (_config.AgentID != httpResponse.AgentID)
                {
                    Program.applog.Info(String.Format("Agent ID update config value {0} response value : {1}", _config.AgentID, httpResponse.AgentID));
             
                    // The new id is saved to [General] agent_id and also copied onto the running
                    // agent object.
                    _config.WritetoINI("General", "agent_id", Convert.ToString(httpResponse.AgentID));
                    _config.Refresh();
                    Program.oServiceMain.oAgent.AgentID = httpResponse.AgentID;
                }
                if (_config.RefreshCycle != httpResponse.RefreshCycle)
                {
                    Program.applog.Info(String.Format("Refresh Cycle update config value {0} response value : {1}", _config.RefreshCycle, httpResponse.RefreshCycle));
                    _config.WritetoINI("Configuration", "refresh_cycle", Convert.ToString(httpResponse.RefreshCycle));
                    _config.Refresh();
                    responseStatus = true;
                }

                bool configupdated = false;

                // When "params" is absent, param_value is null, so this produces the text "null"
                // and the parse gives null; the ?. then passes null lists, which
                // DecodeSectionParams treats as empty.
                string paramsJson = JsonConvert.SerializeObject(httpResponse.param_value);
                var _params = JsonConvert.DeserializeObject<vncparams>(paramsJson);

                //VNC Admin Parameters
                configupdated |= DecodeSectionParams("admin", _params?.AdminParams, INIOPER.ADD_OR_UPDATE);

                //VNC vnc Parameters
                configupdated |= DecodeSectionParams("ultravnc", _params?.VNCParams, INIOPER.ADD_OR_UPDATE);

                //VNC common Parameters
                configupdated |= DecodeSectionParams("common", _params?.CommonParams, INIOPER.ADD_OR_UPDATE);

                string removeParamsJson = JsonConvert.SerializeObject(httpResponse.RemoveParams);
                var removeParams = JsonConvert.DeserializeObject<vncparams>(removeParamsJson);
                // Only admin keys are removed; ultravnc and common entries under removeParams are
                // not processed here.
                foreach (string keyValue in removeParams?.AdminParams ?? new List<string>())
                {
                    // Only the key part of each entry is used, so an entry with no '=' is taken as
                    // the whole key.
                    string[] param = keyValue.Split('=');
                    try
                    {

                        // A deletion happens only when service_commandline is non-blank, and it
                        // counts as a change only if DeleteKey reports more than zero.
                        if (_vncconfig.service_commandline != null)
                        {
                            if (_vncconfig.service_commandline.Trim() != "")
                            {
                                if (_vncconfig.DeleteKey("admin", param[0]) > 0)
                                {
                                    Program.applog.Info(" *** Removing configuration section [\"admin\"] key : " + param[0] + " ");
                                    configupdated = true;
                                }
                            }

                        }
                    }
                    catch (Exception exp)
                    {
                        // Each key is caught separately, so one failed removal does not stop the
                        // rest of the loop.
                        Program.applog.Error("Error remove section [\"admin\"] key : " + param[0] + " Error message : " + exp.Message);
                    }
                }

                // Set by any add, update or delete above; a response that changes nothing avoids
                // the five-second wait and the service restart.
                if (configupdated)
                {
                    _vncconfig.Refresh();

                    //Service restart is mandatory to take effect of config updates
                    Thread.Sleep(5000);
                    Utility.RestartService("rdp-agent");
                    Utility.GetAgentHome();
                }
                else
                {
                    Program.applog.Info("VNC data are upto date. Service restart not required.");
                }
            }
            catch (Exception ex)
            {
                // A parse failure or a null response lands here; the method still returns whatever
                // responseStatus held at that point, so a refresh-cycle update made earlier
                // reports true.
                Program.applog.Error("Error : " + ex.Message);
            }

            return responseStatus;
        }
        /// <summary>
        /// Decode given section into ultravnc.ini file
        /// </summary>
        /// <param name="section"></param>
        /// <param name="Params"></param>
        private bool DecodeSectionParams(string section, List<string> Params, INIOPER operation)
        {
            // Becomes true once any key in this section is written.
            bool configupdated = false;
            foreach (string keyValue in Params ?? new List<string>())
            {
                // Keys are matched by reflection against vncConfig property names, using the
                // trimmed key and a case-sensitive lookup; the section does not take part in the
                // match.
                string[] param = keyValue.Split('=');
                try
                {

                    //Get section list 
                    var property = _vncconfig.GetType().GetProperty(param[0].Trim());

                    //Section found in ultravnc.ini
                    if (property != null)
                    {
                        //Get value
                        var value = property.GetValue(_vncconfig, null);


                        //Get type of variable
                        Type t = property.PropertyType;


                        // For numeric properties the response value goes through Convert.ToInt32:
                        // a stored 5 with "5" leaves the key alone, while "6" rewrites it, and
                        // non-numeric text throws into the catch below.
                        if (t == typeof(int) ||
                                    t == typeof(Int16) ||
                                    t == typeof(Int32) ||
                                    t == typeof(Int64) ||
                                    t == typeof(decimal) ||
                                    t == typeof(float) ||
                                    t == typeof(double))
                        {
                            if (!value.Equals(Convert.ToInt32(param[1])))
                            {
                                // With INIOPER.ADD_OR_UPDATE the response value is written; any
                                // other operation passes null instead.
                                _vncconfig.WritetoINI(section, param[0], operation == INIOPER.ADD_OR_UPDATE ? param[1] : null);
                                // Keys containing "passwd" have both the old and new values masked
                                // with '#' before logging.
                                if (!param[0].Contains("passwd"))
                                    Program.applog.Info(String.Format(" *** Updating configuration section [{0}] key : {1} config value {2} response value : {3}", section, param[0], value, param[1]));
                                else
                                    Program.applog.Info(" *** Updating configuration section [" + section + "] key : " + param[0] + " config value " + Program.MaskString(Convert.ToString(value), '#') + " response value : " + Program.MaskString(param[1], '#'));
                                 configupdated =  true;
                            }
                        }
                        else
                        {
                            // Properties of types other than numeric or string are never compared
                            // or written.
                            if (t == typeof(string))
                            {
                                // The response value is trimmed for this comparison.
                                if (!value.Equals(param[1].Trim()))
                                {
                                    _vncconfig.WritetoINI(section, param[0], operation == INIOPER.ADD_OR_UPDATE ? param[1] : null);
                                    if (!param[0].Contains("passwd"))
                                        Program.applog.Info(String.Format(" *** Updating configuration section [{0}] key : {1} config value {2} response value : {3}", section, param[0], value, param[1]));
                                    else
                                        Program.applog.Info(" *** Updating configuration section [" + section + "] key : " + param[0] + " config value " + Program.MaskString(Convert.ToString(value), '#') + " response value : " + Program.MaskString(param[1], '#'));

                                    configupdated = true;
                                }
                            }

                        }
                    }
                    //Not found
                    else
                    {
                        // A key with no matching property is written without any comparison and
                        // always counts as a change, so DecodeResponse restarts the service each
                        // time such a key arrives.
                        _vncconfig.WritetoINI(section, param[0], operation == INIOPER.ADD_OR_UPDATE ? param[1] : null);
                        if (!param[0].Contains("passwd"))
                            Program.applog.Info(" *** Adding configuration section [" + section + "] key : " + param[0] + " config value [ NULL OR EMPTY ] response value : " + param[1]);
                        else
                            Program.applog.Info(" *** Adding configuration section [" + section + "] key : " + param[0] + " config value [ NULL OR EMPTY ] response value : " + Program.MaskString(param[1], '#'));

                        configupdated = true;
                    }
                }
                catch (Exception exp)
                {
                    // Errors are logged per key, and the loop moves on to the next entry.
                    Program.applog.Error("Error fetch key : " + param[0] + " value : " + (param[0].Contains("passwd") ? Program.MaskString(param[1], '#') : param[1]) + " Error message : " + exp.Message);
                }
            }

            return configupdated;
        }

    }
}
