/* Stand-in for SQLite.Interop.dll (System.Data.SQLite 1.0.115.5) built on the system's libsqlite3.
   Entry points are exported under the hashed names the managed assembly's [DllImport]s use. */
#include <sqlite3.h>
#include <string.h>
#include <stdint.h>

#define SHIM_NAME_sqlite3_value_text_interop "SI013768ea228eaf06"
#define SHIM_NAME_sqlite3_cursor_rowid_interop "SI050169b0f137dcac"
#define SHIM_NAME_interop_libversion "SI075258fe7332f5c9"
#define SHIM_NAME_sqlite3_column_table_name_interop "SI0fe7fecb92f1b44b"
#define SHIM_NAME_sqlite3_malloc_size_interop "SI24f5c83eaddd65e8"
#define SHIM_NAME_sqlite3_create_disposable_module "SI252aeb4a9d3dc2ff"
#define SHIM_NAME_sqlite3_context_collseq_interop "SI2b074e8cf29cb472"
#define SHIM_NAME_sqlite3_table_cursor_interop "SI349980d776ee39ac"
#define SHIM_NAME_sqlite3_rekey "SI36ddf861177da59c"
#define SHIM_NAME_sqlite3_win32_reset_heap "SI4fb6877896ef7303"
#define SHIM_NAME_sqlite3_column_origin_name16_interop "SI57335d3e329eea8d"
#define SHIM_NAME_sqlite3_column_name_interop "SI64119fb980b7e962"
#define SHIM_NAME_sqlite3_changes_interop "SI6e6c544c028b2de9"
#define SHIM_NAME_sqlite3_column_table_name16_interop "SI72b05b1ad5f34d61"
#define SHIM_NAME_sqlite3_index_column_info_interop "SI77ffe3fede90bfbb"
#define SHIM_NAME_sqlite3_reset_interop "SI7a4943591207dd14"
#define SHIM_NAME_sqlite3_backup_finish_interop "SI7cd7250399b1ea60"
#define SHIM_NAME_sqlite3_column_database_name_interop "SI7da3b9691a73b4a2"
#define SHIM_NAME_sqlite3_win32_compact_heap "SI8d447a033d183aaf"
#define SHIM_NAME_sqlite3_column_decltype_interop "SI8dd2c969f2a6a31e"
#define SHIM_NAME_sqlite3_errmsg_interop "SI9bf461db9bf83c22"
#define SHIM_NAME_sqlite3_column_decltype16_interop "SI9ea49276dcf9849f"
#define SHIM_NAME_sqlite3_close_interop "SIa1d7e21a548b910c"
#define SHIM_NAME_sqlite3_value_text16_interop "SIa8e1a742a358dc07"
#define SHIM_NAME_sqlite3_bind_parameter_name_interop "SIa9b758d3ae2e9aea"
#define SHIM_NAME_interop_sourceid "SIab3ed5feb3c43f0c"
#define SHIM_NAME_interop_compileoption_used "SIada7f27769d7f95b"
#define SHIM_NAME_sqlite3_create_function_interop "SIb391996b7b633820"
#define SHIM_NAME_sqlite3_dispose_module "SIb739af05c351a5b0"
#define SHIM_NAME_sqlite3_column_text16_interop "SIb84ee16d149e7562"
#define SHIM_NAME_sqlite3_context_collcompare_interop "SIc0bb4eab77f5a999"
#define SHIM_NAME_interop_compileoption_get "SIc2d8715ee8c9e908"
#define SHIM_NAME_sqlite3_column_name16_interop "SIc5d5610a73781fac"
#define SHIM_NAME_sqlite3_table_column_metadata_interop "SIc8c63d94dd03040b"
#define SHIM_NAME_sqlite3_key "SIcbf931747ce28d75"
#define SHIM_NAME_sqlite3_open16_interop "SId00f524badf4f5cf"
#define SHIM_NAME_sqlite3_finalize_interop "SIdbbe1b52f304f379"
#define SHIM_NAME_sqlite3_prepare_interop "SIdca7c218fe9393fb"
#define SHIM_NAME_sqlite3_column_origin_name_interop "SIdeb28053ce71d5b4"
#define SHIM_NAME_sqlite3_column_text_interop "SIe2cb515ade8c0235"
#define SHIM_NAME_sqlite3_column_database_name16_interop "SIeea5cda6d9846aa5"
#define SHIM_NAME_sqlite3_win32_set_directory "SIf060fffd3e5c94b5"
#define SHIM_NAME_sqlite3_blob_close_interop "SIf8090240c1414098"
#define SHIM_NAME_sqlite3_open_interop "SIfcfad09d1b0a60ec"

#if defined(__aarch64__)
#define JUMP(t) "  b " #t "\n"
#elif defined(__x86_64__)
#define JUMP(t) "  jmp " #t "@PLT\n"
#else
#error unsupported architecture
#endif

__asm__(".text\n"
  ".globl SI00b5de0dbe05adc8\n.type SI00b5de0dbe05adc8, %function\nSI00b5de0dbe05adc8:\n" JUMP(sqlite3_libversion_number)
  ".globl SI00f2097672333949\n.type SI00f2097672333949, %function\nSI00f2097672333949:\n" JUMP(sqlite3_blob_close)
  ".globl SI03ee1370ff2172fd\n.type SI03ee1370ff2172fd, %function\nSI03ee1370ff2172fd:\n" JUMP(sqlite3_extended_errcode)
  ".globl SI066df4a47deb7b95\n.type SI066df4a47deb7b95, %function\nSI066df4a47deb7b95:\n" JUMP(sqlite3_db_status)
  ".globl SI07646c0ac405baf1\n.type SI07646c0ac405baf1, %function\nSI07646c0ac405baf1:\n" JUMP(sqlite3_extended_result_codes)
  ".globl SI0a8f1a0337a9feb7\n.type SI0a8f1a0337a9feb7, %function\nSI0a8f1a0337a9feb7:\n" JUMP(sqlite3_progress_handler)
  ".globl SI0e7c9abcb195c68c\n.type SI0e7c9abcb195c68c, %function\nSI0e7c9abcb195c68c:\n" JUMP(sqlite3_limit)
  ".globl SI12409cae6ddf2f1e\n.type SI12409cae6ddf2f1e, %function\nSI12409cae6ddf2f1e:\n" JUMP(sqlite3changegroup_delete)
  ".globl SI12a7c0808f3f99f2\n.type SI12a7c0808f3f99f2, %function\nSI12a7c0808f3f99f2:\n" JUMP(sqlite3_aggregate_count)
  ".globl SI150953dc62f0a879\n.type SI150953dc62f0a879, %function\nSI150953dc62f0a879:\n" JUMP(sqlite3changegroup_add_strm)
  ".globl SI1527d54f96ad891e\n.type SI1527d54f96ad891e, %function\nSI1527d54f96ad891e:\n" JUMP(sqlite3_result_int64)
  ".globl SI19b2677a019ab7ab\n.type SI19b2677a019ab7ab, %function\nSI19b2677a019ab7ab:\n" JUMP(sqlite3_realloc)
  ".globl SI1ae480d1861ed022\n.type SI1ae480d1861ed022, %function\nSI1ae480d1861ed022:\n" JUMP(sqlite3_blob_reopen)
  ".globl SI1bc1bc471c8cd143\n.type SI1bc1bc471c8cd143, %function\nSI1bc1bc471c8cd143:\n" JUMP(sqlite3changeset_start)
  ".globl SI1c7a7970970b9619\n.type SI1c7a7970970b9619, %function\nSI1c7a7970970b9619:\n" JUMP(sqlite3_mprintf)
  ".globl SI21d24eac30bb9014\n.type SI21d24eac30bb9014, %function\nSI21d24eac30bb9014:\n" JUMP(sqlite3_result_null)
  ".globl SI23e7cf9c8e559e93\n.type SI23e7cf9c8e559e93, %function\nSI23e7cf9c8e559e93:\n" JUMP(sqlite3_result_value)
  ".globl SI2409c7e1eb500ce9\n.type SI2409c7e1eb500ce9, %function\nSI2409c7e1eb500ce9:\n" JUMP(sqlite3changeset_start_v2_strm)
  ".globl SI24bb313f312e2857\n.type SI24bb313f312e2857, %function\nSI24bb313f312e2857:\n" JUMP(sqlite3_result_double)
  ".globl SI2b5f6f3d24eb7ba3\n.type SI2b5f6f3d24eb7ba3, %function\nSI2b5f6f3d24eb7ba3:\n" JUMP(sqlite3changeset_start_strm)
  ".globl SI2bc16556d60ccfcd\n.type SI2bc16556d60ccfcd, %function\nSI2bc16556d60ccfcd:\n" JUMP(sqlite3_bind_text)
  ".globl SI2c7820fd77bf7594\n.type SI2c7820fd77bf7594, %function\nSI2c7820fd77bf7594:\n" JUMP(sqlite3_set_authorizer)
  ".globl SI31a566678d8c54ab\n.type SI31a566678d8c54ab, %function\nSI31a566678d8c54ab:\n" JUMP(sqlite3_bind_parameter_count)
  ".globl SI327cfc7a6b1fd1fb\n.type SI327cfc7a6b1fd1fb, %function\nSI327cfc7a6b1fd1fb:\n" JUMP(sqlite3_blob_open)
  ".globl SI32b0162a49ae8729\n.type SI32b0162a49ae8729, %function\nSI32b0162a49ae8729:\n" JUMP(sqlite3_libversion)
  ".globl SI36e67160052f7f69\n.type SI36e67160052f7f69, %function\nSI36e67160052f7f69:\n" JUMP(sqlite3_result_error16)
  ".globl SI3723ba2973e3b57b\n.type SI3723ba2973e3b57b, %function\nSI3723ba2973e3b57b:\n" JUMP(sqlite3_interrupt)
  ".globl SI3d45b939740dff51\n.type SI3d45b939740dff51, %function\nSI3d45b939740dff51:\n" JUMP(sqlite3_get_autocommit)
  ".globl SI3d527d6e902c8427\n.type SI3d527d6e902c8427, %function\nSI3d527d6e902c8427:\n" JUMP(sqlite3changeset_invert_strm)
  ".globl SI3efc17e9bbe52434\n.type SI3efc17e9bbe52434, %function\nSI3efc17e9bbe52434:\n" JUMP(sqlite3session_indirect)
  ".globl SI3f596ca698b243fc\n.type SI3f596ca698b243fc, %function\nSI3f596ca698b243fc:\n" JUMP(sqlite3_last_insert_rowid)
  ".globl SI3f8b1cdb4dc92eff\n.type SI3f8b1cdb4dc92eff, %function\nSI3f8b1cdb4dc92eff:\n" JUMP(sqlite3_trace_v2)
  ".globl SI45d842f2d2322061\n.type SI45d842f2d2322061, %function\nSI45d842f2d2322061:\n" JUMP(sqlite3_errcode)
  ".globl SI462a496f3247faf2\n.type SI462a496f3247faf2, %function\nSI462a496f3247faf2:\n" JUMP(sqlite3_bind_text16)
  ".globl SI46481015c7f49c68\n.type SI46481015c7f49c68, %function\nSI46481015c7f49c68:\n" JUMP(sqlite3_bind_int64)
  ".globl SI4983499b64278231\n.type SI4983499b64278231, %function\nSI4983499b64278231:\n" JUMP(sqlite3_column_type)
  ".globl SI4987aea8bdedf163\n.type SI4987aea8bdedf163, %function\nSI4987aea8bdedf163:\n" JUMP(sqlite3_result_zeroblob)
  ".globl SI4abff63f9a080046\n.type SI4abff63f9a080046, %function\nSI4abff63f9a080046:\n" JUMP(sqlite3_value_blob)
  ".globl SI4bf5a93645714882\n.type SI4bf5a93645714882, %function\nSI4bf5a93645714882:\n" JUMP(sqlite3_realloc64)
  ".globl SI4ceb9ee614df7639\n.type SI4ceb9ee614df7639, %function\nSI4ceb9ee614df7639:\n" JUMP(sqlite3_busy_handler)
  ".globl SI50a9b553ac0b2e2a\n.type SI50a9b553ac0b2e2a, %function\nSI50a9b553ac0b2e2a:\n" JUMP(sqlite3changegroup_output_strm)
  ".globl SI52058dea2268cd04\n.type SI52058dea2268cd04, %function\nSI52058dea2268cd04:\n" JUMP(sqlite3changeset_new)
  ".globl SI546abd8b90c0f48d\n.type SI546abd8b90c0f48d, %function\nSI546abd8b90c0f48d:\n" JUMP(sqlite3_update_hook)
  ".globl SI568a7d0a1f4d0ff4\n.type SI568a7d0a1f4d0ff4, %function\nSI568a7d0a1f4d0ff4:\n" JUMP(sqlite3changeset_conflict)
  ".globl SI588da80b6a264802\n.type SI588da80b6a264802, %function\nSI588da80b6a264802:\n" JUMP(sqlite3changeset_op)
  ".globl SI5b2b3e8bff031a75\n.type SI5b2b3e8bff031a75, %function\nSI5b2b3e8bff031a75:\n" JUMP(sqlite3changeset_fk_conflicts)
  ".globl SI5b7374ef2d63d8eb\n.type SI5b7374ef2d63d8eb, %function\nSI5b7374ef2d63d8eb:\n" JUMP(sqlite3_bind_double)
  ".globl SI5c7fb49466251e7d\n.type SI5c7fb49466251e7d, %function\nSI5c7fb49466251e7d:\n" JUMP(sqlite3changegroup_new)
  ".globl SI609efcf96ea8408a\n.type SI609efcf96ea8408a, %function\nSI609efcf96ea8408a:\n" JUMP(sqlite3_sourceid)
  ".globl SI61a330d2e855b61b\n.type SI61a330d2e855b61b, %function\nSI61a330d2e855b61b:\n" JUMP(sqlite3_db_filename)
  ".globl SI633e1c91fb9a8aa1\n.type SI633e1c91fb9a8aa1, %function\nSI633e1c91fb9a8aa1:\n" JUMP(sqlite3_result_error_code)
  ".globl SI674c3bc07fc17979\n.type SI674c3bc07fc17979, %function\nSI674c3bc07fc17979:\n" JUMP(sqlite3_blob_write)
  ".globl SI6901b186cfd089f2\n.type SI6901b186cfd089f2, %function\nSI6901b186cfd089f2:\n" JUMP(sqlite3session_delete)
  ".globl SI69d8a1d378771295\n.type SI69d8a1d378771295, %function\nSI69d8a1d378771295:\n" JUMP(sqlite3_result_error_toobig)
  ".globl SI6cfa851319f410c1\n.type SI6cfa851319f410c1, %function\nSI6cfa851319f410c1:\n" JUMP(sqlite3changeset_invert)
  ".globl SI6d14611bb8b2c8bc\n.type SI6d14611bb8b2c8bc, %function\nSI6d14611bb8b2c8bc:\n" JUMP(sqlite3_release_memory)
  ".globl SI6e539204336d5b4b\n.type SI6e539204336d5b4b, %function\nSI6e539204336d5b4b:\n" JUMP(sqlite3_malloc64)
  ".globl SI70e4ec628dd7e188\n.type SI70e4ec628dd7e188, %function\nSI70e4ec628dd7e188:\n" JUMP(sqlite3_overload_function)
  ".globl SI7164645d0504ae24\n.type SI7164645d0504ae24, %function\nSI7164645d0504ae24:\n" JUMP(sqlite3session_memory_used)
  ".globl SI72621cc08869a205\n.type SI72621cc08869a205, %function\nSI72621cc08869a205:\n" JUMP(sqlite3session_attach)
  ".globl SI75fe921d50a95fe0\n.type SI75fe921d50a95fe0, %function\nSI75fe921d50a95fe0:\n" JUMP(sqlite3session_isempty)
  ".globl SI768767362ea03a94\n.type SI768767362ea03a94, %function\nSI768767362ea03a94:\n" JUMP(sqlite3_enable_shared_cache)
  ".globl SI783104ea11038afc\n.type SI783104ea11038afc, %function\nSI783104ea11038afc:\n" JUMP(sqlite3changeset_next)
  ".globl SI79f6c64948ab63d2\n.type SI79f6c64948ab63d2, %function\nSI79f6c64948ab63d2:\n" JUMP(sqlite3_aggregate_context)
  ".globl SI7f41c842e0d89557\n.type SI7f41c842e0d89557, %function\nSI7f41c842e0d89557:\n" JUMP(sqlite3_db_handle)
  ".globl SI8162bd921f89d839\n.type SI8162bd921f89d839, %function\nSI8162bd921f89d839:\n" JUMP(sqlite3changeset_start_v2)
  ".globl SI824276b89178ecbe\n.type SI824276b89178ecbe, %function\nSI824276b89178ecbe:\n" JUMP(sqlite3_trace)
  ".globl SI83d1cf4976f57337\n.type SI83d1cf4976f57337, %function\nSI83d1cf4976f57337:\n" JUMP(sqlite3_backup_init)
  ".globl SI863e1ae0679961f5\n.type SI863e1ae0679961f5, %function\nSI863e1ae0679961f5:\n" JUMP(sqlite3_value_double)
  ".globl SI87a11c29fe1dc17b\n.type SI87a11c29fe1dc17b, %function\nSI87a11c29fe1dc17b:\n" JUMP(sqlite3_enable_load_extension)
  ".globl SI88974d2e6bd51eff\n.type SI88974d2e6bd51eff, %function\nSI88974d2e6bd51eff:\n" JUMP(sqlite3session_changeset_strm)
  ".globl SI8a3a9f59ab5f24ee\n.type SI8a3a9f59ab5f24ee, %function\nSI8a3a9f59ab5f24ee:\n" JUMP(sqlite3_msize)
  ".globl SI8d676d5954c732bc\n.type SI8d676d5954c732bc, %function\nSI8d676d5954c732bc:\n" JUMP(sqlite3_backup_step)
  ".globl SI8e33e5864c547f3f\n.type SI8e33e5864c547f3f, %function\nSI8e33e5864c547f3f:\n" JUMP(sqlite3_busy_timeout)
  ".globl SI9196a02c851acbfb\n.type SI9196a02c851acbfb, %function\nSI9196a02c851acbfb:\n" JUMP(sqlite3_result_text)
  ".globl SI919f742193b92a4b\n.type SI919f742193b92a4b, %function\nSI919f742193b92a4b:\n" JUMP(sqlite3_memory_highwater)
  ".globl SI943321d364f02e5d\n.type SI943321d364f02e5d, %function\nSI943321d364f02e5d:\n" JUMP(sqlite3_result_error_nomem)
  ".globl SI94d8f51c6c1db577\n.type SI94d8f51c6c1db577, %function\nSI94d8f51c6c1db577:\n" JUMP(sqlite3session_table_filter)
  ".globl SI950480ab972e108d\n.type SI950480ab972e108d, %function\nSI950480ab972e108d:\n" JUMP(sqlite3_log)
  ".globl SI9517b76a4f0b657e\n.type SI9517b76a4f0b657e, %function\nSI9517b76a4f0b657e:\n" JUMP(sqlite3changeset_pk)
  ".globl SI9662fa92cee70cf1\n.type SI9662fa92cee70cf1, %function\nSI9662fa92cee70cf1:\n" JUMP(sqlite3changeset_concat)
  ".globl SI979d7afd84d6f0ca\n.type SI979d7afd84d6f0ca, %function\nSI979d7afd84d6f0ca:\n" JUMP(sqlite3changegroup_add)
  ".globl SI989b06a5a9b937fe\n.type SI989b06a5a9b937fe, %function\nSI989b06a5a9b937fe:\n" JUMP(sqlite3_db_readonly)
  ".globl SI989b754accd7cddf\n.type SI989b754accd7cddf, %function\nSI989b754accd7cddf:\n" JUMP(sqlite3_column_bytes16)
  ".globl SI9c6d7cd7b7d38055\n.type SI9c6d7cd7b7d38055, %function\nSI9c6d7cd7b7d38055:\n" JUMP(sqlite3_step)
  ".globl SI9cb7692f61998485\n.type SI9cb7692f61998485, %function\nSI9cb7692f61998485:\n" JUMP(sqlite3_backup_pagecount)
  ".globl SIa069da76968b7553\n.type SIa069da76968b7553, %function\nSIa069da76968b7553:\n" JUMP(sqlite3_config)
  ".globl SIa0f9dd1158cbfb0c\n.type SIa0f9dd1158cbfb0c, %function\nSIa0f9dd1158cbfb0c:\n" JUMP(sqlite3_value_type)
  ".globl SIa26b8e5116b7d93b\n.type SIa26b8e5116b7d93b, %function\nSIa26b8e5116b7d93b:\n" JUMP(sqlite3_compileoption_used)
  ".globl SIa2a6050a8dbd3b7a\n.type SIa2a6050a8dbd3b7a, %function\nSIa2a6050a8dbd3b7a:\n" JUMP(sqlite3_backup_remaining)
  ".globl SIa3401e98cbad673e\n.type SIa3401e98cbad673e, %function\nSIa3401e98cbad673e:\n" JUMP(sqlite3_clear_bindings)
  ".globl SIa3f7b31190ce0815\n.type SIa3f7b31190ce0815, %function\nSIa3f7b31190ce0815:\n" JUMP(sqlite3_column_double)
  ".globl SIa618e7f1e95b5c32\n.type SIa618e7f1e95b5c32, %function\nSIa618e7f1e95b5c32:\n" JUMP(sqlite3_bind_null)
  ".globl SIa62692883d0c456a\n.type SIa62692883d0c456a, %function\nSIa62692883d0c456a:\n" JUMP(sqlite3_shutdown)
  ".globl SIae9562605f0b7c06\n.type SIae9562605f0b7c06, %function\nSIae9562605f0b7c06:\n" JUMP(sqlite3_next_stmt)
  ".globl SIb3f045f05d2d1b0e\n.type SIb3f045f05d2d1b0e, %function\nSIb3f045f05d2d1b0e:\n" JUMP(sqlite3_bind_parameter_index)
  ".globl SIb4089165600bb7f5\n.type SIb4089165600bb7f5, %function\nSIb4089165600bb7f5:\n" JUMP(sqlite3_stmt_readonly)
  ".globl SIb4e97c410be9a2cf\n.type SIb4e97c410be9a2cf, %function\nSIb4e97c410be9a2cf:\n" JUMP(sqlite3session_patchset)
  ".globl SIb6d52d8cb2f1045a\n.type SIb6d52d8cb2f1045a, %function\nSIb6d52d8cb2f1045a:\n" JUMP(sqlite3_file_control)
  ".globl SIbc9b0b73a965892b\n.type SIbc9b0b73a965892b, %function\nSIbc9b0b73a965892b:\n" JUMP(sqlite3_column_blob)
  ".globl SIbff6307869d58daf\n.type SIbff6307869d58daf, %function\nSIbff6307869d58daf:\n" JUMP(sqlite3_column_int)
  ".globl SIc001296960f3e921\n.type SIc001296960f3e921, %function\nSIc001296960f3e921:\n" JUMP(sqlite3_memory_used)
  ".globl SIc26100c97b176329\n.type SIc26100c97b176329, %function\nSIc26100c97b176329:\n" JUMP(sqlite3changegroup_output)
  ".globl SIc28b5d2d1f102994\n.type SIc28b5d2d1f102994, %function\nSIc28b5d2d1f102994:\n" JUMP(sqlite3_blob_bytes)
  ".globl SIc38599462746964c\n.type SIc38599462746964c, %function\nSIc38599462746964c:\n" JUMP(sqlite3_result_text16)
  ".globl SIc3b0ae4f7a27b7a8\n.type SIc3b0ae4f7a27b7a8, %function\nSIc3b0ae4f7a27b7a8:\n" JUMP(sqlite3_compileoption_get)
  ".globl SIca6f27da046939cc\n.type SIca6f27da046939cc, %function\nSIca6f27da046939cc:\n" JUMP(sqlite3_result_error)
  ".globl SIcc134e65c80c0c61\n.type SIcc134e65c80c0c61, %function\nSIcc134e65c80c0c61:\n" JUMP(sqlite3changeset_apply)
  ".globl SIcd6b4ac0aeff7202\n.type SIcd6b4ac0aeff7202, %function\nSIcd6b4ac0aeff7202:\n" JUMP(sqlite3_result_int)
  ".globl SId6deafdcc0c75049\n.type SId6deafdcc0c75049, %function\nSId6deafdcc0c75049:\n" JUMP(sqlite3_bind_blob)
  ".globl SId99ac2a61d035e11\n.type SId99ac2a61d035e11, %function\nSId99ac2a61d035e11:\n" JUMP(sqlite3_column_bytes)
  ".globl SIdba35b6dcb77d463\n.type SIdba35b6dcb77d463, %function\nSIdba35b6dcb77d463:\n" JUMP(sqlite3_exec)
  ".globl SIdc2e4e1ccfa9a043\n.type SIdc2e4e1ccfa9a043, %function\nSIdc2e4e1ccfa9a043:\n" JUMP(sqlite3_load_extension)
  ".globl SIdc6920f226dceb74\n.type SIdc6920f226dceb74, %function\nSIdc6920f226dceb74:\n" JUMP(sqlite3session_patchset_strm)
  ".globl SIde347320a2d725fa\n.type SIde347320a2d725fa, %function\nSIde347320a2d725fa:\n" JUMP(sqlite3_bind_int)
  ".globl SIdfd4d81e1791b463\n.type SIdfd4d81e1791b463, %function\nSIdfd4d81e1791b463:\n" JUMP(sqlite3_errstr)
  ".globl SIe25e8f29ef2a78eb\n.type SIe25e8f29ef2a78eb, %function\nSIe25e8f29ef2a78eb:\n" JUMP(sqlite3_blob_read)
  ".globl SIe57aa77c8884d3f9\n.type SIe57aa77c8884d3f9, %function\nSIe57aa77c8884d3f9:\n" JUMP(sqlite3_value_int64)
  ".globl SIe6405dfd7b63ead9\n.type SIe6405dfd7b63ead9, %function\nSIe6405dfd7b63ead9:\n" JUMP(sqlite3session_changeset)
  ".globl SIe68a75d48671c8a5\n.type SIe68a75d48671c8a5, %function\nSIe68a75d48671c8a5:\n" JUMP(sqlite3_db_release_memory)
  ".globl SIe7632ce587b97772\n.type SIe7632ce587b97772, %function\nSIe7632ce587b97772:\n" JUMP(sqlite3_value_bytes16)
  ".globl SIea4313bfab0cfe57\n.type SIea4313bfab0cfe57, %function\nSIea4313bfab0cfe57:\n" JUMP(sqlite3_rollback_hook)
  ".globl SIea8388f7613ed158\n.type SIea8388f7613ed158, %function\nSIea8388f7613ed158:\n" JUMP(sqlite3_value_bytes)
  ".globl SIec91f505db92f298\n.type SIec91f505db92f298, %function\nSIec91f505db92f298:\n" JUMP(sqlite3changeset_concat_strm)
  ".globl SIecd4a7ef4a5968a1\n.type SIecd4a7ef4a5968a1, %function\nSIecd4a7ef4a5968a1:\n" JUMP(sqlite3session_diff)
  ".globl SIef12447577961bdf\n.type SIef12447577961bdf, %function\nSIef12447577961bdf:\n" JUMP(sqlite3session_enable)
  ".globl SIf21356bf3fa1a8ef\n.type SIf21356bf3fa1a8ef, %function\nSIf21356bf3fa1a8ef:\n" JUMP(sqlite3changeset_old)
  ".globl SIf216ef3874529d42\n.type SIf216ef3874529d42, %function\nSIf216ef3874529d42:\n" JUMP(sqlite3_changes)
  ".globl SIf356c1132676af25\n.type SIf356c1132676af25, %function\nSIf356c1132676af25:\n" JUMP(sqlite3_value_int)
  ".globl SIf4199c70bfb81a15\n.type SIf4199c70bfb81a15, %function\nSIf4199c70bfb81a15:\n" JUMP(sqlite3_db_config)
  ".globl SIf499bb5c421377e7\n.type SIf499bb5c421377e7, %function\nSIf499bb5c421377e7:\n" JUMP(sqlite3session_create)
  ".globl SIf71b64d343ddea8b\n.type SIf71b64d343ddea8b, %function\nSIf71b64d343ddea8b:\n" JUMP(sqlite3changeset_finalize)
  ".globl SIf8364af380546f2d\n.type SIf8364af380546f2d, %function\nSIf8364af380546f2d:\n" JUMP(sqlite3_column_int64)
  ".globl SIf86df75514f4442f\n.type SIf86df75514f4442f, %function\nSIf86df75514f4442f:\n" JUMP(sqlite3_create_collation)
  ".globl SIf8a71e249d9c661f\n.type SIf8a71e249d9c661f, %function\nSIf8a71e249d9c661f:\n" JUMP(sqlite3_malloc)
  ".globl SIf8b1716e85b0e192\n.type SIf8b1716e85b0e192, %function\nSIf8b1716e85b0e192:\n" JUMP(sqlite3changeset_apply_strm)
  ".globl SIf8ee6276be88ce12\n.type SIf8ee6276be88ce12, %function\nSIf8ee6276be88ce12:\n" JUMP(sqlite3_column_count)
  ".globl SIfc350ae509dc2b53\n.type SIfc350ae509dc2b53, %function\nSIfc350ae509dc2b53:\n" JUMP(sqlite3_free)
  ".globl SIfca3960780d005fa\n.type SIfca3960780d005fa, %function\nSIfca3960780d005fa:\n" JUMP(sqlite3_result_blob)
  ".globl SIfd52d1389825aac4\n.type SIfd52d1389825aac4, %function\nSIfd52d1389825aac4:\n" JUMP(sqlite3_commit_hook)
  ".globl SIfdb97bb7d9d0d622\n.type SIfdb97bb7d9d0d622, %function\nSIfdb97bb7d9d0d622:\n" JUMP(sqlite3_declare_vtab)
);

#define EXPORT(n) __asm__(SHIM_NAME_##n) __attribute__((visibility("default")))

static int u16len(const void *p) { const uint16_t *s = p; int n = 0; while (s[n]) n++; return n * 2; }
#define S8(fn) const char *r = fn; *plen = r ? (int)strlen(r) : 0; return r;
#define S16(fn) const void *r = fn; *plen = r ? u16len(r) : 0; return r;

const char *bind_parameter_name(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_bind_parameter_name_interop);
const char *bind_parameter_name(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_bind_parameter_name(s, i)) }
const char *col_dbname(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_database_name_interop);
const char *col_dbname(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_column_database_name(s, i)) }
const void *col_dbname16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_database_name16_interop);
const void *col_dbname16(sqlite3_stmt *s, int i, int *plen) { S16(sqlite3_column_database_name16(s, i)) }
const char *col_decltype(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_decltype_interop);
const char *col_decltype(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_column_decltype(s, i)) }
const void *col_decltype16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_decltype16_interop);
const void *col_decltype16(sqlite3_stmt *s, int i, int *plen) { S16(sqlite3_column_decltype16(s, i)) }
const char *col_name(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_name_interop);
const char *col_name(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_column_name(s, i)) }
const void *col_name16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_name16_interop);
const void *col_name16(sqlite3_stmt *s, int i, int *plen) { S16(sqlite3_column_name16(s, i)) }
const char *col_origin(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_origin_name_interop);
const char *col_origin(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_column_origin_name(s, i)) }
const void *col_origin16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_origin_name16_interop);
const void *col_origin16(sqlite3_stmt *s, int i, int *plen) { S16(sqlite3_column_origin_name16(s, i)) }
const char *col_table(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_table_name_interop);
const char *col_table(sqlite3_stmt *s, int i, int *plen) { S8(sqlite3_column_table_name(s, i)) }
const void *col_table16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_table_name16_interop);
const void *col_table16(sqlite3_stmt *s, int i, int *plen) { S16(sqlite3_column_table_name16(s, i)) }

const unsigned char *col_text(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_text_interop);
const unsigned char *col_text(sqlite3_stmt *s, int i, int *plen)
{ const unsigned char *r = sqlite3_column_text(s, i); *plen = r ? sqlite3_column_bytes(s, i) : 0; return r; }
const void *col_text16(sqlite3_stmt *s, int i, int *plen) EXPORT(sqlite3_column_text16_interop);
const void *col_text16(sqlite3_stmt *s, int i, int *plen)
{ const void *r = sqlite3_column_text16(s, i); *plen = r ? sqlite3_column_bytes16(s, i) : 0; return r; }
const unsigned char *val_text(sqlite3_value *v, int *plen) EXPORT(sqlite3_value_text_interop);
const unsigned char *val_text(sqlite3_value *v, int *plen)
{ const unsigned char *r = sqlite3_value_text(v); *plen = r ? sqlite3_value_bytes(v) : 0; return r; }
const void *val_text16(sqlite3_value *v, int *plen) EXPORT(sqlite3_value_text16_interop);
const void *val_text16(sqlite3_value *v, int *plen)
{ const void *r = sqlite3_value_text16(v); *plen = r ? sqlite3_value_bytes16(v) : 0; return r; }

const char *errmsg(sqlite3 *db, int *plen) EXPORT(sqlite3_errmsg_interop);
const char *errmsg(sqlite3 *db, int *plen) { S8(sqlite3_errmsg(db)) }

int prepare(sqlite3 *db, const char *sql, int nbytes, sqlite3_stmt **st, const char **tail, int *plen) EXPORT(sqlite3_prepare_interop);
int prepare(sqlite3 *db, const char *sql, int nbytes, sqlite3_stmt **st, const char **tail, int *plen)
{
    int rc = sqlite3_prepare_v2(db, sql, nbytes, st, tail);
    *plen = (tail && *tail) ? (int)strlen(*tail) : 0;
    return rc;
}

int table_column_metadata(sqlite3 *db, const char *zDb, const char *zTable, const char *zCol, const char **pzType, const char **pzColl,
    int *pNotNull, int *pPk, int *pAutoinc, int *pdtLen, int *pcsLen) EXPORT(sqlite3_table_column_metadata_interop);
int table_column_metadata(sqlite3 *db, const char *zDb, const char *zTable, const char *zCol, const char **pzType, const char **pzColl,
    int *pNotNull, int *pPk, int *pAutoinc, int *pdtLen, int *pcsLen)
{
    int rc = sqlite3_table_column_metadata(db, zDb, zTable, zCol, pzType, pzColl, pNotNull, pPk, pAutoinc);
    *pdtLen = (*pzType) ? (int)strlen(*pzType) : 0;
    *pcsLen = (*pzColl) ? (int)strlen(*pzColl) : 0;
    return rc;
}

int malloc_size(void *p) EXPORT(sqlite3_malloc_size_interop);
int malloc_size(void *p) { return (int)sqlite3_msize(p); }
const char *libversion(void) EXPORT(interop_libversion);
const char *libversion(void) { return "1.0.115.5"; }
const char *sourceid(void) EXPORT(interop_sourceid);
const char *sourceid(void) { return "sqlite-interop-shim over system libsqlite3"; }
int copt_used(const char *z) EXPORT(interop_compileoption_used);
int copt_used(const char *z) { (void)z; return 0; }
const char *copt_get(int n) EXPORT(interop_compileoption_get);
const char *copt_get(int n) { (void)n; return 0; }

int close_db(sqlite3 *db) EXPORT(sqlite3_close_interop);
int close_db(sqlite3 *db) { return sqlite3_close_v2(db); }
int finalize(sqlite3_stmt *s) EXPORT(sqlite3_finalize_interop);
int finalize(sqlite3_stmt *s) { return sqlite3_finalize(s); }
int reset(sqlite3_stmt *s) EXPORT(sqlite3_reset_interop);
int reset(sqlite3_stmt *s) { return sqlite3_reset(s); }
int backup_finish(sqlite3_backup *b) EXPORT(sqlite3_backup_finish_interop);
int backup_finish(sqlite3_backup *b) { return sqlite3_backup_finish(b); }
int blob_close(sqlite3_blob *b) EXPORT(sqlite3_blob_close_interop);
int blob_close(sqlite3_blob *b) { return sqlite3_blob_close(b); }
int changes(sqlite3 *db) EXPORT(sqlite3_changes_interop);
int changes(sqlite3 *db) { return sqlite3_changes(db); }

int create_function(sqlite3 *db, const char *name, int nArg, int enc, void *user,
    void (*xFunc)(sqlite3_context*, int, sqlite3_value**), void (*xStep)(sqlite3_context*, int, sqlite3_value**),
    void (*xFinal)(sqlite3_context*), int needCollSeq) EXPORT(sqlite3_create_function_interop);
int create_function(sqlite3 *db, const char *name, int nArg, int enc, void *user,
    void (*xFunc)(sqlite3_context*, int, sqlite3_value**), void (*xStep)(sqlite3_context*, int, sqlite3_value**),
    void (*xFinal)(sqlite3_context*), int needCollSeq)
{ (void)needCollSeq; return sqlite3_create_function(db, name, nArg, enc, user, xFunc, xStep, xFinal); }

int open_db(const char *fn, const char *vfs, int flags, int extFuncs, sqlite3 **ppdb) EXPORT(sqlite3_open_interop);
/* SQL function used by System.Data.SQLite.EF6's generated INSERT/UPDATE statements. */
static void last_rows_affected(sqlite3_context *ctx, int argc, sqlite3_value **argv)
{ (void)argc; (void)argv; sqlite3_result_int(ctx, sqlite3_changes(sqlite3_context_db_handle(ctx))); }
/* A few of the interop's extension functions that System.Data.SQLite.EF6's SQL uses (CHARINDEX for
   Contains/StartsWith/EndsWith/IndexOf) or that its provider manifest names. Strings are UTF-8, counted in characters. */
static int u8next(const unsigned char *s, int i, int n) { i++; while (i < n && (s[i] & 0xC0) == 0x80) i++; return i; }
static int u8count(const unsigned char *s, int n) { int c = 0; for (int i = 0; i < n; i = u8next(s, i, n)) c++; return c; }
static int u8offset(const unsigned char *s, int n, int chars) { int i = 0; while (chars-- > 0 && i < n) i = u8next(s, i, n); return i; }
static int anynull(int argc, sqlite3_value **v) { for (int i = 0; i < argc; i++) if (sqlite3_value_type(v[i]) == SQLITE_NULL) return 1; return 0; }
static void f_charindex(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    const unsigned char *needle = sqlite3_value_text(v[0]); int nn = sqlite3_value_bytes(v[0]);
    const unsigned char *hay = sqlite3_value_text(v[1]); int hn = sqlite3_value_bytes(v[1]);
    int start = argc > 2 ? sqlite3_value_int(v[2]) : 1; if (start < 1) start = 1;
    int pos = start, i = u8offset(hay, hn, start - 1);
    for (; i + nn <= hn; i = u8next(hay, i, hn), pos++)
        if (memcmp(hay + i, needle, nn) == 0) { sqlite3_result_int(ctx, pos); return; }
    sqlite3_result_int(ctx, 0);
}
static void f_leftstr(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    const unsigned char *s = sqlite3_value_text(v[0]); int n = sqlite3_value_bytes(v[0]); int k = sqlite3_value_int(v[1]);
    sqlite3_result_text(ctx, (const char *)s, u8offset(s, n, k < 0 ? 0 : k), SQLITE_TRANSIENT);
}
static void f_rightstr(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    const unsigned char *s = sqlite3_value_text(v[0]); int n = sqlite3_value_bytes(v[0]); int k = sqlite3_value_int(v[1]);
    int skip = u8count(s, n) - (k < 0 ? 0 : k); int off = u8offset(s, n, skip < 0 ? 0 : skip);
    sqlite3_result_text(ctx, (const char *)s + off, n - off, SQLITE_TRANSIENT);
}
static void f_reverse(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    const unsigned char *s = sqlite3_value_text(v[0]); int n = sqlite3_value_bytes(v[0]);
    char *r = sqlite3_malloc(n + 1); if (!r) { sqlite3_result_error_nomem(ctx); return; }
    for (int i = 0, j; i < n; i = j) { j = u8next(s, i, n); memcpy(r + n - j, s + i, j - i); }
    sqlite3_result_text(ctx, r, n, sqlite3_free);
}
static void f_replicate(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    const unsigned char *s = sqlite3_value_text(v[0]); int n = sqlite3_value_bytes(v[0]); int k = sqlite3_value_int(v[1]);
    if (k < 0) k = 0;
    char *r = sqlite3_malloc64((sqlite3_uint64)n * k + 1); if (!r) { sqlite3_result_error_nomem(ctx); return; }
    for (int i = 0; i < k; i++) memcpy(r + (size_t)i * n, s, n);
    sqlite3_result_text64(ctx, r, (sqlite3_uint64)n * k, sqlite3_free, SQLITE_UTF8);
}
static void f_square(sqlite3_context *ctx, int argc, sqlite3_value **v)
{
    if (anynull(argc, v)) { sqlite3_result_null(ctx); return; }
    if (sqlite3_value_numeric_type(v[0]) == SQLITE_INTEGER) { sqlite3_int64 x = sqlite3_value_int64(v[0]); sqlite3_result_int64(ctx, x * x); }
    else { double x = sqlite3_value_double(v[0]); sqlite3_result_double(ctx, x * x); }
}
static int register_functions(sqlite3 *db)
{
    static const struct { const char *name; int n; void (*f)(sqlite3_context*, int, sqlite3_value**); } fns[] = {
        { "charindex", 2, f_charindex }, { "charindex", 3, f_charindex }, { "leftstr", 2, f_leftstr }, { "rightstr", 2, f_rightstr },
        { "reverse", 1, f_reverse }, { "replicate", 2, f_replicate }, { "square", 1, f_square } };
    int rc = SQLITE_OK;
    for (unsigned i = 0; rc == SQLITE_OK && i < sizeof fns / sizeof fns[0]; i++)
        rc = sqlite3_create_function(db, fns[i].name, fns[i].n, SQLITE_UTF8 | SQLITE_DETERMINISTIC, 0, fns[i].f, 0, 0);
    return rc;
}
int open_db(const char *fn, const char *vfs, int flags, int extFuncs, sqlite3 **ppdb)
{
    int rc = sqlite3_open_v2(fn, ppdb, flags, vfs);
    if (rc == SQLITE_OK && *ppdb)
        rc = sqlite3_create_function(*ppdb, "last_rows_affected", 0, SQLITE_UTF8, 0, last_rows_affected, 0, 0);
    if (rc == SQLITE_OK && *ppdb && extFuncs)
        rc = register_functions(*ppdb);
    return rc;
}
int open_db16(const char *fn, const char *vfs, int flags, int extFuncs, sqlite3 **ppdb) EXPORT(sqlite3_open16_interop);
int open_db16(const char *fn, const char *vfs, int flags, int extFuncs, sqlite3 **ppdb)
{
    int rc = open_db(fn, vfs, flags, extFuncs, ppdb);
    if (rc == SQLITE_OK && *ppdb) sqlite3_exec(*ppdb, "PRAGMA encoding = 'UTF-16'", 0, 0, 0);
    return rc;
}

/* Need SQLite internals in the real interop; not supported here (only CommandBehavior.KeyInfo / collation functions use them). */
const void *collseq(sqlite3_context *c, int *type, int *enc, int *plen) EXPORT(sqlite3_context_collseq_interop);
const void *collseq(sqlite3_context *c, int *type, int *enc, int *plen) { (void)c; *type = 0; *enc = 0; *plen = 0; return 0; }
int collcompare(sqlite3_context *c, const void *a, int al, const void *b, int bl) EXPORT(sqlite3_context_collcompare_interop);
int collcompare(sqlite3_context *c, const void *a, int al, const void *b, int bl)
{ (void)c; int n = al < bl ? al : bl; int r = memcmp(a, b, n); return r ? r : al - bl; }
int cursor_rowid(sqlite3_stmt *s, int cursor, sqlite3_int64 *rowid) EXPORT(sqlite3_cursor_rowid_interop);
int cursor_rowid(sqlite3_stmt *s, int cursor, sqlite3_int64 *rowid) { (void)s; (void)cursor; *rowid = 0; return SQLITE_ERROR; }
int table_cursor(sqlite3_stmt *s, int iDb, int root) EXPORT(sqlite3_table_cursor_interop);
int table_cursor(sqlite3_stmt *s, int iDb, int root) { (void)s; (void)iDb; (void)root; return -1; }
int index_column_info(sqlite3 *db, const char *zDb, const char *zIdx, const char *zCol, int *sortOrder, int *onError, const char **pzColl, int *plen)
    EXPORT(sqlite3_index_column_info_interop);
int index_column_info(sqlite3 *db, const char *zDb, const char *zIdx, const char *zCol, int *sortOrder, int *onError, const char **pzColl, int *plen)
{ (void)db; (void)zDb; (void)zIdx; (void)zCol; *sortOrder = 0; *onError = 0; *pzColl = 0; *plen = 0; return SQLITE_ERROR; }

/* Not available in a standard libsqlite3. */
int key(sqlite3 *db, const void *k, int n) EXPORT(sqlite3_key);
int key(sqlite3 *db, const void *k, int n) { (void)db; (void)k; (void)n; return SQLITE_ERROR; }
int rekey(sqlite3 *db, const void *k, int n) EXPORT(sqlite3_rekey);
int rekey(sqlite3 *db, const void *k, int n) { (void)db; (void)k; (void)n; return SQLITE_ERROR; }
int w32dir(unsigned t, const void *v) EXPORT(sqlite3_win32_set_directory);
int w32dir(unsigned t, const void *v) { (void)t; (void)v; return SQLITE_ERROR; }
int w32reset(void) EXPORT(sqlite3_win32_reset_heap);
int w32reset(void) { return SQLITE_ERROR; }
int w32compact(unsigned *p) EXPORT(sqlite3_win32_compact_heap);
int w32compact(unsigned *p) { *p = 0; return SQLITE_ERROR; }
void *disp_module(sqlite3 *db, const char *name, void *module, void *aux, void (*xDestroy)(void*)) EXPORT(sqlite3_create_disposable_module);
void *disp_module(sqlite3 *db, const char *name, void *module, void *aux, void (*xDestroy)(void*))
{ (void)db; (void)name; (void)module; (void)aux; (void)xDestroy; return 0; }
void dispose_module(void *p) EXPORT(sqlite3_dispose_module);
void dispose_module(void *p) { (void)p; }
